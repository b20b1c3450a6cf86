<?xml version="1.0" encoding="utf-8"?>
<!-- Preview of one request for change: a row of the view requestForChangePreview. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes" />
  <xsl:template match="/">
    <html>
      <body>
        <xsl:apply-templates select="requestForChangePreview/requestForChange" />
      </body>
    </html>
  </xsl:template>
  <xsl:template match="requestForChange">
    <h2>Request for change <xsl:value-of select="Id" /></h2>
    <table>
      <tr><th>Work order</th><td><xsl:value-of select="WOID" /></td></tr>
      <tr><th>Summary</th><td><xsl:value-of select="Summary" /></td></tr>
      <tr><th>Policy</th><td><xsl:value-of select="PolicyName" /></td></tr>
      <tr><th>Status</th><td><xsl:value-of select="Status" /></td></tr>
      <tr><th>Required approvals</th><td><xsl:value-of select="RequiredNumberOfApprovals" /></td></tr>
      <tr><th>Created</th><td><xsl:value-of select="CreatedDate" /></td></tr>
      <tr><th>Due</th><td><xsl:value-of select="DueDate" /></td></tr>
      <tr><th>Last monitored</th><td><xsl:value-of select="LastMonitoredDate" /></td></tr>
      <tr><th>Closed</th><td><xsl:value-of select="ClosedDate" /></td></tr>
    </table>
  </xsl:template>
</xsl:stylesheet>
