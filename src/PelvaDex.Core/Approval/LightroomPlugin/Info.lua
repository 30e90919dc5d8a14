-- The PelvaDex plug-in for Lightroom Classic: File or Library > Plug-in Extras > Import PelvaDex Picks.
return {
	LrSdkVersion = 12.5,
	LrSdkMinimumVersion = 6.0,
	LrToolkitIdentifier = 'com.drasanix.pelvadex',
	LrPluginName = 'PelvaDex',
	LrExportMenuItems = { { title = 'Import PelvaDex Picks', file = 'ImportPicks.lua' } },
	LrLibraryMenuItems = { { title = 'Import PelvaDex Picks', file = 'ImportPicks.lua' } },
	VERSION = { major = 1, minor = 0, revision = 0 },
}
