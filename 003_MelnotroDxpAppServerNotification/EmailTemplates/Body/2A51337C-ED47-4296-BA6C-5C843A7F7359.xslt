<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/TemplateContext">
    <html><body><p>Hello <xsl:value-of select="Account/FirstName"/><xsl:text> </xsl:text><xsl:value-of select="Account/LastName"/>,</p><p>Project <a href="{ProjectWebUrl}"><xsl:value-of select="ProjectHrid"/></a> has a new comment.</p><p><xsl:value-of select="CreatedByName"/>, <xsl:value-of select="CreatedAt"/></p><p><xsl:value-of select="CreatorNote"/></p></body></html>
  </xsl:template>
</xsl:stylesheet>
