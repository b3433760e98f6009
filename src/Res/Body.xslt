<?xml version="1.0" encoding="utf-8"?>
<!-- The event view. The handler escapes nodes before the transform: JavaScript-escaped ones are written
     through W('…') of Script.js, HTML-encoded ones as they are. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
	xmlns:lg="http://BeltaRex.com/Intercept/XMonitorLog" exclude-result-prefixes="lg">
	<xsl:output method="html" indent="no"/>

	<xsl:template match="/lg:log">
		<style>
			.TreeVar{font: 11px arial; text-align:left; vertical-align: top; background-color: #F9F9F9; padding: 1px 2px 1px 2px; width: 100%;border: 1px solid #c4c4c4;}
			.MainTree{padding: 1px 1px 1px 1px; width: 100%; border: 2px solid #c4c4c4;}
			.TreeVar .TreeNode{border-bottom: 1px solid white;padding: 1px 2px 1px 20px;border-right: 1px solid white;}
			.TreeVar .TreeNodeHigh{border-bottom: 1px solid white;padding: 1px 2px 1px 20px;border-right: 1px solid white; color:#C00E01;}
			.TreeVar TH{font: 11px arial;background-color: #c4c4c4;text-align: left; border-bottom: 1px solid white;border-right: 1px solid white;padding: 1px 2px 1px 2px;}
			.Bookmark{text-align: center;background-color: #c4c4c4;width: 150px; font: bolder 11px arial;border-right: outset 1px;border-top: outset 1px;}
			.ExceptionValue{border-bottom: 1px solid white; border-right:1px solid white; text-align:left; width:100%; font:11px arial; color:#C00E01;padding: 1px 20px 1px 10px}
			.ExceptionType{border-bottom: 1px solid white; border-right:1px solid white; text-align:left; font: bolder 11px arial; color:#C00E01;padding: 1px 2px 1px 2px;}
			.AssemblyName{border-bottom: 1px solid white;padding: 1px 2px 1px 20px;border-right: 1px solid white;vertical-align:top; font: bolder 11px arial;text-align: left;color:#43795B;}
			.TreeVar a{color: inherit; text-decoration: none;}
			tr.Alarm .TreeNode{color: #A05000;}
			tr.Low .Desc{display: none;}
			tr.Low.Open .Desc{display: inline;}
			tr.Low.Open .Fold{display: none;}
			.Details td{padding: 2px 2px 6px 40px; font: 11px arial;}
			.Var{padding-left: 12px;}
			.VarName{font-weight: bold;}
			.VarType{color: #43795B;}
			.Line{font: 11px courier new; white-space: pre;}
			.Main{background-color: #FFE0E0;}
		</style>
		<div class="Source">Source: <xsl:value-of select="source" disable-output-escaping="yes"/></div>
		<xsl:apply-templates select="events/event"/>
		<table cellpadding="0" cellspacing="0"><tr><td class="Bookmark">Modules List:</td><td></td></tr></table>
		<table cellpadding="0" cellspacing="0" class="MainTree"><tr><td>
			<table cellpadding="0" cellspacing="0" class="TreeVar">
				<tr><th>Name</th><th>Version</th><th>Date Modified</th><th>Assembly Path</th><th>PDB Path</th></tr>
				<xsl:for-each select="modules/module">
					<tr>
						<td class="AssemblyName"><script>W('<xsl:value-of select="name" disable-output-escaping="yes"/>')</script></td>
						<td class="TreeNode"><xsl:value-of select="version"/></td>
						<td class="TreeNode"><xsl:value-of select="dateModified"/></td>
						<td class="TreeNode"><script>W('<xsl:value-of select="path" disable-output-escaping="yes"/>')</script></td>
						<td class="TreeNode"><script>W('<xsl:value-of select="pdbPath" disable-output-escaping="yes"/>')</script></td>
					</tr>
				</xsl:for-each>
			</table>
		</td></tr></table>
	</xsl:template>

	<xsl:template match="event">
		<table cellpadding="0" cellspacing="0"><tr><td class="Bookmark">Exception Info:</td><td></td></tr></table>
		<table cellpadding="0" cellspacing="0" class="MainTree"><tr><td>
			<table cellpadding="0" cellspacing="0" class="TreeVar">
				<tr><td class="ExceptionType"><xsl:value-of select="exception/type"/>:</td><td class="ExceptionValue"><xsl:value-of select="exception/description"/></td></tr>
			</table>
		</td></tr></table>
		<br/>
		<table cellpadding="0" cellspacing="0"><tr><td class="Bookmark">Exception Stack:</td><td></td></tr></table>
		<table cellpadding="0" cellspacing="0" class="MainTree"><tr><td>
			<table cellpadding="0" cellspacing="0" class="TreeVar">
				<xsl:apply-templates select="stack/stackPoint"/>
			</table>
		</td></tr></table>
		<br/>
	</xsl:template>

	<xsl:template match="stackPoint">
		<xsl:variable name="details" select="generate-id()"/>
		<tr class="{style}">
			<td style="width:100%;">
				<xsl:attribute name="class">
					<xsl:choose>
						<xsl:when test="style = 'High'">TreeNodeHigh</xsl:when>
						<xsl:otherwise>TreeNode</xsl:otherwise>
					</xsl:choose>
				</xsl:attribute>
				<xsl:if test="style = 'Low'"><a href="#" class="Fold" onclick="return SL(this)">...</a></xsl:if>
				<a href="#" class="Desc" onclick="return TS('{$details}')"><xsl:value-of select="description" disable-output-escaping="yes"/></a>
				<xsl:if test="serverLink != ''">&#160;<a class="Link" href="{serverLink}">[server event]</a></xsl:if>
				<xsl:if test="clientLink != ''">&#160;<a class="Link" href="{clientLink}">[client event]</a></xsl:if>
			</td>
		</tr>
		<tr id="{$details}" class="Details {style}" style="display:none">
			<td>
				<xsl:if test="this">
					<div class="Var"><a href="#" class="VarName" onclick="return SV(this, {this})">this</a><div class="Val"></div></div>
				</xsl:if>
				<xsl:if test="parameters/variable">
					<div>Parameters:</div>
					<xsl:apply-templates select="parameters/variable"/>
				</xsl:if>
				<xsl:if test="locals/variable">
					<div>Locals:</div>
					<xsl:apply-templates select="locals/variable"/>
				</xsl:if>
				<xsl:for-each select="source">
					<div class="File">
						<a href="#" onclick="if (window.OpenSource) OpenSource('{fileRef}', '{line}'); return false;"><script>W('<xsl:value-of select="fileRef" disable-output-escaping="yes"/>')</script></a>, line <xsl:value-of select="line"/>
					</div>
					<xsl:for-each select="code/line">
						<div class="Line">
							<xsl:if test="@main = 'true'"><xsl:attribute name="class">Line Main</xsl:attribute></xsl:if>
							<script>W('<xsl:value-of select="." disable-output-escaping="yes"/>')</script>
						</div>
					</xsl:for-each>
				</xsl:for-each>
				<xsl:if test="pdbManagementState">
					<div class="Pdb"><script>PdbNote(<xsl:value-of select="pdbManagementState"/>)</script></div>
				</xsl:if>
			</td>
		</tr>
	</xsl:template>

	<xsl:template match="variable">
		<div class="Var"><a href="#" class="VarName" onclick="return SV(this, {objectID})"><xsl:value-of select="name"/></a><div class="Val"></div></div>
	</xsl:template>
</xsl:stylesheet>
