<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/TemplateContext">New revision of <xsl:value-of select="ItemHrid"/> released</xsl:template>
</xsl:stylesheet>
