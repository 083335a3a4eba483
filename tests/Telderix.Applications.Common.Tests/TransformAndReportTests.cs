/*
 * Runs the Transform class over files written to a fresh folder and checks ReportEnvironment's
 * output in three forms. The transform test applies an XSLT, validates with no schemas and then
 * with a filtered schema list, breaks the schema's occurrence limit, switches validation off, and
 * makes the transform fail through a broken stylesheet and a missing input file. Transform reports
 * progress through StatusEventHandler, whose severities are collected and checked at the end. The
 * report test checks the plain string, an HTML fragment with and without a class, and the lines
 * sent to the log.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Collection("Library")]
    public class TransformAndReportTests
    {
        /// <summary>
        /// The stylesheet turns each person's first attribute into a name element inside a names
        /// root.
        /// </summary>
        private const string Xslt = @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"">
  <xsl:template match=""/people""><names><xsl:for-each select=""person""><name><xsl:value-of select=""@first""/></name></xsl:for-each></names></xsl:template>
</xsl:stylesheet>";

        /// <summary>
        /// The schema allows at most two name elements, which the three-person input below exceeds.
        /// </summary>
        private const string Schema = @"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
  <xs:element name=""names""><xs:complexType><xs:sequence><xs:element name=""name"" type=""xs:string"" maxOccurs=""2""/></xs:sequence></xs:complexType></xs:element>
</xs:schema>";

        [Fact]
        public void TransformsXmlAndValidatesTheResultAgainstSchemas()
        {
            string folder = LibraryFixture.NewFolder();
            string input = Path.Combine(folder, "people.xml");
            string xslt = Path.Combine(folder, "names.xslt");
            string schema = Path.Combine(folder, "names.xsd");
            string output = Path.Combine(folder, "names.xml");
            File.WriteAllText(input, "<people><person first=\"Ann\"/><person first=\"Bob\"/></people>");
            File.WriteAllText(xslt, Xslt);
            File.WriteAllText(schema, Schema);

            // UseTraceIt is false, so status comes only through StatusEventHandler.
            var transform = new Transform { InputXmlFileNamePath = input, XsltFileNamePath = xslt, TransformedXmlFileNamePath = output, UseTraceIt = false };
            var statuses = new List<Transform.Severity>();
            transform.StatusEventHandler += (severity, text) => statuses.Add(severity);
            string error;
            Assert.True(transform.TransformXmlFile(out error));
            Assert.Contains("<name>Bob</name>", File.ReadAllText(output));

            // Validating with no schemas set fails and counts one error.
            Assert.False(transform.ValidateAgainstSchemas(out error));
            Assert.Equal(1, transform.Errors);
            transform.SchemaFileNamePaths = new List<string> { schema, Path.Combine(folder, "missing.xsd") };
            // The setter drops the path that does not exist and keeps only the schema file.
            Assert.Equal(new[] { schema }, transform.SchemaFileNamePaths);
            Assert.True(transform.ValidateAgainstSchemas(out error));
            // A successful validation leaves the error text null.
            Assert.Null(error);

            // Three people break the schema's limit of two names.
            File.WriteAllText(input, "<people><person first=\"Ann\"/><person first=\"Bob\"/><person first=\"Cy\"/></people>");
            Assert.True(transform.TransformXmlFile(out error));
            Assert.False(transform.ValidateAgainstSchemas(out error));
            Assert.Equal(1, transform.Errors);
            // The error text begins with the line and position reported by the validator.
            Assert.StartsWith("Line: 1, Position: ", error);
            // A validation type set after construction is used: with none, the same file passes.
            transform.ValidationType = System.Xml.ValidationType.None;
            Assert.True(transform.ValidateAgainstSchemas(out error));
            transform.ValidationType = System.Xml.ValidationType.Schema;

            // A broken stylesheet fails, and the output of the failed run is removed.
            File.WriteAllText(xslt, "<xsl:stylesheet");
            Assert.False(transform.TransformXmlFile(out error));
            // The failed run also removes the output that earlier successful runs had written.
            Assert.False(File.Exists(output));
            transform.InputXmlFileNamePath = Path.Combine(folder, "missing.xml");
            // A missing input file makes the transform fail too.
            Assert.False(transform.TransformXmlFile(out error));
            Assert.Contains(Transform.Severity.ERROR, statuses);
            Assert.Contains(Transform.Severity.INFORMATION, statuses);
        }

        [Fact]
        public void ReportsTheEnvironmentToTheLogAStringAndHtml()
        {
            string pid = "Process Id: " + Process.GetCurrentProcess().Id;
            Assert.Contains("Running on machine: " + System.Environment.MachineName, ReportEnvironment.ReportToString());
            Assert.Contains(pid, ReportEnvironment.ReportToString());
            string html = ReportEnvironment.ReportToXML("environment");
            // The class name given becomes an unquoted class attribute on the opening div.
            Assert.StartsWith("<div class=environment>", html);
            Assert.Contains("<p>" + pid + "</p>", html);
            // With no class name the fragment opens with a plain div.
            Assert.StartsWith("<div>", ReportEnvironment.ReportToXML());

            List<string> logged = LibraryFixture.Traced(ReportEnvironment.ReportToLog, "Managed thread Id");
            // Log lines carry a star and three spaces before the text, as in the process id line
            // checked here.
            Assert.Contains("*   " + pid, logged);
        }
    }
}
