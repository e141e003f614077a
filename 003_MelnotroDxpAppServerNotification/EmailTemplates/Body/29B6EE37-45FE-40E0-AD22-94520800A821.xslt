<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/TemplateContext">
    <html><body><p>Hello <xsl:value-of select="Account/FirstName"/><xsl:text> </xsl:text><xsl:value-of select="Account/LastName"/>,</p><p><xsl:choose><xsl:when test="RevisionHrid != ''">Revision <xsl:value-of select="RevisionHrid"/></xsl:when><xsl:otherwise>Item <xsl:value-of select="ItemHrid"/></xsl:otherwise></xsl:choose> has been deleted.</p><p><xsl:value-of select="CreatedByName"/>, <xsl:value-of select="CreatedAt"/></p><p><xsl:value-of select="CreatorNote"/></p></body></html>
  </xsl:template>
</xsl:stylesheet>
