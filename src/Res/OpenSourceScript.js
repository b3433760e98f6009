// Opens a source file of the event view through the viewer plug-in at pluginPath
// (plugin64Path on a 64-bit browser, when set).
function OpenSource(file, line)
{
	var path = pluginPath;
	if (typeof plugin64Path != 'undefined' && plugin64Path != '' && /Win64|x64|x86_64/.test(navigator.userAgent))
		path = plugin64Path;
	window.open(path + '?file=' + encodeURIComponent(file) + '&line=' + encodeURIComponent(line));
}
