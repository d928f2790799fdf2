<?xml version="1.0" encoding="utf-8"?>
<!-- The text of one fixed-document page: the content of its text elements, with a line break
     after the last text of each paragraph. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>

  <xsl:template match="/">
    <xsl:apply-templates select="//*[local-name()='text']"/>
  </xsl:template>

  <xsl:template match="*[local-name()='text']">
    <xsl:value-of select="."/>
    <xsl:if test="generate-id(ancestor::*[local-name()='para'][1]) != generate-id(following::*[local-name()='text'][1]/ancestor::*[local-name()='para'][1])">
      <xsl:text>&#10;</xsl:text>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
