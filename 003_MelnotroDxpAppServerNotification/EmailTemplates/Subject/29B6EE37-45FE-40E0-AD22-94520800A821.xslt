<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/TemplateContext"><xsl:choose><xsl:when test="RevisionHrid != ''">Revision <xsl:value-of select="RevisionHrid"/></xsl:when><xsl:otherwise>Item <xsl:value-of select="ItemHrid"/></xsl:otherwise></xsl:choose> has been deleted</xsl:template>
</xsl:stylesheet>
