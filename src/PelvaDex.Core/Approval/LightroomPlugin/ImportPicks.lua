-- Import PelvaDex Picks: reads the shoot's .pelvadex/picks.json (beside the Catalog folder of the open
-- catalog, or chosen), adds each photo to the catalog unless it is already there, flags the picks and
-- labels the similar shots blue. Running it again changes nothing twice.
local LrApplication = import 'LrApplication'
local LrBinding = import 'LrBinding'
local LrDialogs = import 'LrDialogs'
local LrFileUtils = import 'LrFileUtils'
local LrFunctionContext = import 'LrFunctionContext'
local LrPathUtils = import 'LrPathUtils'
local LrProgressScope = import 'LrProgressScope'
local LrTasks = import 'LrTasks'
local LrView = import 'LrView'

local function utf8(c)
	if c < 0x80 then return string.char(c) end
	if c < 0x800 then return string.char(0xC0 + math.floor(c / 0x40), 0x80 + c % 0x40) end
	if c < 0x10000 then
		return string.char(0xE0 + math.floor(c / 0x1000), 0x80 + math.floor(c / 0x40) % 0x40, 0x80 + c % 0x40)
	end
	return string.char(0xF0 + math.floor(c / 0x40000), 0x80 + math.floor(c / 0x1000) % 0x40,
		0x80 + math.floor(c / 0x40) % 0x40, 0x80 + c % 0x40)
end

-- The JSON that picks.json is written in: objects, arrays, strings, numbers, true, false, null.
local function decode(text)
	local pos = 1
	local function skip() pos = text:find('[^ \t\r\n]', pos) or #text + 1 end
	local function char() return text:sub(pos, pos) end
	local function str()
		local out = {}
		pos = pos + 1
		while char() ~= '"' do
			local c = char()
			if c == '' then error('picks.json ends inside a string') end
			if c == '\\' then
				local e = text:sub(pos + 1, pos + 1)
				if e == 'u' then
					local code = tonumber(text:sub(pos + 2, pos + 5), 16)
					pos = pos + 6
					if code >= 0xD800 and code < 0xDC00 and text:sub(pos, pos + 1) == '\\u' then
						code = 0x10000 + (code - 0xD800) * 0x400 + (tonumber(text:sub(pos + 2, pos + 5), 16) - 0xDC00)
						pos = pos + 6
					end
					out[#out + 1] = utf8(code)
				else
					out[#out + 1] = ({ b = '\b', f = '\f', n = '\n', r = '\r', t = '\t' })[e] or e
					pos = pos + 2
				end
			else
				out[#out + 1] = c
				pos = pos + 1
			end
		end
		pos = pos + 1
		return table.concat(out)
	end
	local value
	local function list(close, item)
		pos = pos + 1
		skip()
		if char() == close then pos = pos + 1 return end
		repeat
			skip()
			item()
			skip()
			local c = char()
			pos = pos + 1
		until c ~= ','
	end
	function value()
		skip()
		local c, t = char(), {}
		if c == '{' then
			list('}', function() local k = str() skip() pos = pos + 1 t[k] = value() end)
			return t
		elseif c == '[' then
			list(']', function() t[#t + 1] = value() end)
			return t
		elseif c == '"' then
			return str()
		end
		local word = text:match('^[%w%.%+%-]+', pos)
		if not word then error('picks.json is not valid JSON') end
		pos = pos + #word
		if word == 'true' then return true elseif word == 'false' then return false end
		return tonumber(word)
	end
	return value()
end

local function orNil(s) if s ~= '' then return s end end

LrFunctionContext.postAsyncTaskWithContext('Import PelvaDex Picks', function(context)
	LrDialogs.attachErrorDialogToFunctionContext(context)
	local catalog = LrApplication.activeCatalog()
	local project = LrPathUtils.parent(LrPathUtils.parent(catalog:getPath()))
	local picksPath = LrPathUtils.child(LrPathUtils.child(project, '.pelvadex'), 'picks.json')
	if not LrFileUtils.exists(picksPath) then
		local chosen = LrDialogs.runOpenPanel {
			title = "Choose the shoot's picks.json (in its .pelvadex folder)",
			canChooseFiles = true, canChooseDirectories = false, allowsMultipleSelection = false,
			fileTypes = 'json',
		}
		if not chosen then return end
		picksPath = chosen[1]
	end
	local picks = decode(LrFileUtils.readFile(picksPath))
	local root = LrPathUtils.parent(LrPathUtils.parent(picksPath))

	local develop, metadata = { { title = 'None', value = '' } }, { { title = 'None', value = '' } }
	for _, folder in ipairs(LrApplication.developPresetFolders()) do
		for _, preset in ipairs(folder:getDevelopPresets()) do
			develop[#develop + 1] = { title = folder:getName() .. ' / ' .. preset:getName(), value = preset:getUuid() }
		end
	end
	for name, uuid in pairs(LrApplication.metadataPresets()) do
		metadata[#metadata + 1] = { title = name, value = uuid }
	end
	local props = LrBinding.makePropertyTable(context)
	props.develop, props.metadata = '', ''
	local f = LrView.osFactory()
	local answer = LrDialogs.presentModalDialog {
		title = 'Import PelvaDex Picks',
		actionVerb = 'Import',
		contents = f:column {
			bind_to_object = props,
			spacing = f:control_spacing(),
			f:static_text { title = string.format('%d photos from %s: picks are flagged, similar shots labelled blue.',
				#picks.photos, picks.shoot or 'the shoot') },
			f:row {
				f:static_text { title = 'Develop preset for new photos:', width = LrView.share 'label' },
				f:popup_menu { items = develop, value = LrView.bind 'develop' },
			},
			f:row {
				f:static_text { title = 'Metadata preset for new photos:', width = LrView.share 'label' },
				f:popup_menu { items = metadata, value = LrView.bind 'metadata' },
			},
		},
	}
	if answer ~= 'ok' then return end

	local progress = LrProgressScope { title = 'Importing PelvaDex picks', functionContext = context }
	local added, found, missing = 0, 0, 0
	catalog:withWriteAccessDo('Import PelvaDex Picks', function()
		for n, entry in ipairs(picks.photos) do
			local path = root .. (WIN_ENV and '\\' or '/') .. (WIN_ENV and entry.path:gsub('/', '\\') or entry.path)
			local photo = catalog:findPhotoByPath(path)
			if photo then
				found = found + 1
			elseif LrFileUtils.exists(path) then
				local ok, result = LrTasks.pcall(catalog.addPhoto, catalog, path, nil, nil,
					orNil(props.metadata), orNil(props.develop))
				if ok then photo, added = result, added + 1 end
			end
			if not photo then
				missing = missing + 1
			elseif entry.label == 'pick' then
				photo:setRawMetadata('pickStatus', 1)
			else
				photo:setRawMetadata('pickStatus', 0)
				photo:setRawMetadata('colorNameForLabel', 'blue')
			end
			progress:setPortionComplete(n, #picks.photos)
		end
	end)
	progress:done()
	LrDialogs.message('Import PelvaDex Picks', string.format('%d photos added, %d already in the catalog%s.',
		added, found, missing > 0 and string.format(', %d not found or not readable', missing) or ''), 'info')
end)
