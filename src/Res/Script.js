// The event view's script: the objects of the event (FillObjects adds them in order, so that an
// object's index is its objectID) and what the view's page calls.
var Objs = [];

function OD(type, value)
{
	Objs[Objs.length] = { t: type, v: value };
}

function Bl(flag)
{
	OD('BOOLEAN', flag ? 'true' : 'false');
}

// Member or element ids and names: arrays, or one id and one name
function OV(ids, names)
{
	if (!(ids instanceof Array))
	{
		ids = [ids];
		names = [names];
	}
	this.ids = ids;
	this.names = names;
}

// Writes a JavaScript-escaped text of the view into the page
function W(text)
{
	document.write(text);
}

function Add(parent, tag, className, text)
{
	var el = document.createElement(tag);
	el.className = className;
	if (text != null)
		el.appendChild(document.createTextNode(text));
	parent.appendChild(el);
	return el;
}

function AddVar(parent, id, name)
{
	var div = Add(parent, 'div', 'Var', null);
	var a = Add(div, 'a', 'VarName', name);
	a.href = '#';
	a.onclick = function () { return SV(a, id); };
	Add(div, 'div', 'Val', null);
}

// Shows the type and value, or the members or elements, of an object
function Fill(box, id)
{
	if (professionalLicenseLimitation)
	{
		box.innerHTML = professionalLicenseLimitationTemplate;
		return;
	}
	var o = Objs[id];
	if (!o)
		return;
	Add(box, 'span', 'VarType', o.t);
	if (o.v instanceof OV)
	{
		if (o.v.ids.length == 0)
			Add(box, 'span', 'VarValue', ' (empty)');
		for (var i = 0; i < o.v.ids.length; i++)
			AddVar(box, o.v.ids[i], o.v.names[i]);
	}
	else
	{
		// simple values come HTML-encoded
		Add(box, 'span', 'VarValue', null).innerHTML = ' = ' + o.v;
	}
}

// Opens or closes a variable
function SV(a, id)
{
	var box = a.parentNode.lastChild;
	if (box.firstChild)
		box.innerHTML = '';
	else
		Fill(box, id);
	return false;
}

// Opens or closes the details of a stack point
function TS(id)
{
	var row = document.getElementById(id);
	row.style.display = row.style.display == 'none' ? '' : 'none';
	return false;
}

// Shows a collapsed (Low) stack point
function SL(a)
{
	a.parentNode.parentNode.className += ' Open';
	return false;
}

function OpenContentForHigh()
{
	var rows = document.getElementsByTagName('tr');
	for (var i = 0; i < rows.length; i++)
	{
		if (rows[i].className == 'Details High')
		{
			rows[i].style.display = '';
			break;
		}
	}
}

// 1: the PDB was not found; 2: the assembly version was not collected
function PdbNote(state)
{
	if (state == 2)
	{
		W('The assembly version was not collected.');
		return;
	}
	W('The PDB was not found.');
	if (pdbUploadUrl != '' && !(isRestrictedMode && !isAdmin))
		W(' <a href="' + pdbUploadUrl + '">Upload the PDB</a>');
}
