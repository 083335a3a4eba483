/*
 * Runs an XSLT stylesheet over an input XML file into an output file with XslCompiledTransform,
 * and validates that output file against a configurable set of XML schemas. Both operations reset
 * and then accumulate Errors and Warnings, and report progress through StatusEventHandler and,
 * when UseTraceIt is on, through the TraceIt singleton. During validation each reader event passes
 * through ValidationEventHandlerProxy, which counts, records and forwards it. The usual order is
 * to set the paths, call TransformXmlFile, assign the schemas and then call ValidateAgainstSchemas
 * on TransformedXmlFileNamePath.
 */
namespace Telderix.Applications.Common
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Xsl;

    public class Transform
    {
        /// <summary>
        /// Severity of status messages; FireStatusEvent maps each value onto a TraceIt level.
        /// </summary>
        public enum Severity
        {
            INFORMATION,
            WARNING,
            ERROR,
            CRITICAL
        }

        // Techniques for more thread-safe events http://blogs.msdn.com/b/csharpfaq/archive/2009/09/14/generating-events-safely.aspx
        public delegate void StatusDelegate(Severity severity, string status);

        /// <summary>
        /// Receives every schema validation event after it has been counted and recorded.
        /// </summary>
        public event ValidationEventHandler ValidationEventHandler;
        /// <summary>
        /// Receives every status message, including missing-file, summary and timing messages.
        /// </summary>
        public event StatusDelegate StatusEventHandler;

        /// <summary>
        /// This is a good example of the types of settings you might provide to the transform function:
        /// UseTraceIt = false;
        /// XmlSchemaValidationFlags = XmlSchemaValidationFlags.None;
        /// ConformanceLevel = ConformanceLevel.Document;
        /// ValidationType = ValidationType.Schema;
        /// EnableXsltDebug = false;
        /// IgnoreComments = true;
        /// IgnoreWhitespace = true;
        /// ValidationEventHandler += new ValidationEventHandler(ValidationEventHandlerFunction);
        /// StatusEventHandler += new StatusDelegate(StatusEventHandlerFunction);        
        /// </summary>
        public Transform()
        {
            // The reader settings must exist before SetValidationDefaults writes to them and
            // subscribes the validation proxy.
            this.validationSettings = new XmlReaderSettings();
            SetValidationDefaults();
        }

        // Validation errors and warnings are also sent to TraceIt 
        public bool UseTraceIt { get; set; }

        // For validation errors and warnings
        public int Warnings { get; private set; }
        /// <summary>
        /// Both counters are zeroed at the start of each ValidateAgainstSchemas and
        /// TransformXmlFile call, then raised by validation events and by failures inside those
        /// calls.
        /// </summary>
        public int Errors { get; private set; }

        private XmlReaderSettings validationSettings;
        /// <summary>
        /// Replaced by a freshly loaded stylesheet on each TransformXmlFile call.
        /// </summary>
        private XslCompiledTransform xslt;

        public bool EnableXsltDebug { get; set; }
        public bool IgnoreComments { get; set; }
        public bool IgnoreWhitespace { get; set; }
        public XmlSchemaValidationFlags XmlSchemaValidationFlags { get; set; }
        public ConformanceLevel ConformanceLevel { get; set; }
        public ValidationType ValidationType { get; set; }
        public string XsltFileNamePath { get; set; }
        public string InputXmlFileNamePath { get; set; }
        public string TransformedXmlFileNamePath { get; set; }
        /// <summary>
        /// Returns the live list; adding to it directly records a path without loading the schema
        /// into the reader settings, so assign a whole new list instead.
        /// </summary>
        public List<string> SchemaFileNamePaths
        {
            get
            {
                return schemaFileNamePaths;
            }
            set
            {
                // Replaces all schemas. Each path that exists is loaded with a null target
                // namespace, which takes the namespace from the schema itself; empty or missing
                // paths are skipped after an ERROR status.
                RemoveAllSchemas();
                schemaFileNamePaths.Clear();

                foreach (string s in value)
                {
                    if (FileNamePathIsValid(s, "Schema"))
                    {
                        this.validationSettings.Schemas.Add(null, s);
                        schemaFileNamePaths.Add(s);
                    }
                }
            }
        }

        /// <summary>
        /// Works like the SchemaFileNamePaths setter, but each key supplies the target namespace
        /// for its schema file; invalid entries are skipped one at a time.
        /// </summary>
        public bool SetSchemaFileNamePaths(List<KeyValuePair<string, string>> namespaceAndSchemaFilenamePath)
        {
            bool success = true;
            RemoveAllSchemas();
            schemaFileNamePaths.Clear();

            foreach (KeyValuePair<string, string> kvp in namespaceAndSchemaFilenamePath)
            {
                // skip this entry only
                if (FileNamePathIsValid(kvp.Value, "Schema"))
                {
                    this.validationSettings.Schemas.Add(kvp.Key, kvp.Value);
                    schemaFileNamePaths.Add(kvp.Value);
                }
            }

            return success;
        }

        /// <summary>
        /// Succeeds only when the output file exists, at least one schema is set, and the read
        /// raised no validation event at all. Warnings are recorded in validationErrorMessages too,
        /// so a warning alone makes this return false.
        /// </summary>
        public bool ValidateAgainstSchemas(out string errorMessage)
        {
            bool success = false;
            errorMessage = null;

            int lineNumber = 0;
            Errors = 0;
            Warnings = 0;
            validationErrorMessages.Clear();

            try
            {
                if (FileNamePathIsValid(TransformedXmlFileNamePath, "Transformed"))
                {
                    if (schemaFileNamePaths.Count > 0)
                    {
                        // The public properties are copied into the reader settings on each call,
                        // so changes made after construction apply to the next validation.
                        this.validationSettings.ConformanceLevel = this.ConformanceLevel;
                        this.validationSettings.IgnoreComments = this.IgnoreComments;
                        this.validationSettings.IgnoreWhitespace = this.IgnoreWhitespace;
                        this.validationSettings.ValidationType = this.ValidationType;
                        this.validationSettings.ValidationFlags = this.XmlSchemaValidationFlags;
                        using (XmlReader validatingReader = XmlReader.Create(TransformedXmlFileNamePath, this.validationSettings))
                        {
                            // Reading to the end is what drives validation; lineNumber counts each
                            // node that Read returns.
                            while (validatingReader.Read())
                            {
                                lineNumber++;
                            }
                        }

                        FireStatusEvent(Severity.INFORMATION, string.Format("{0} lines validated. There were {1} warnings and {2} errors.", lineNumber.ToString("#,##0"), Warnings.ToString("#,##0"), Errors.ToString("#,##0")));

                        if (validationErrorMessages.Count == 0)
                        {
                            success = true;
                        }
                        else
                        {
                            // Joins the recorded messages one per line, e.g. "Line: 3, Position: 7
                            // - ...".
                            StringBuilder sb = new StringBuilder();

                            validationErrorMessages.ForEach(
                                delegate(string text)
                                {
                                    sb.AppendLine(text);
                                });

                            errorMessage = sb.ToString();
                        }
                    }
                    else
                    {
                        FireStatusEvent(Severity.ERROR, string.Format("Cannot validate {0} as no schemas have been specified.", TransformedXmlFileNamePath));
                        Errors++;
                    }
                }
                else
                {
                    // FileNamePathIsValid has already sent the missing-file status; only the count
                    // is raised here.
                    Errors++;
                }
            }
            catch (Exception ex)
            {
                // Ill-formed XML in the output file ends up here, and the message reports how many
                // nodes were read before it stopped.
                string msg = string.Format("Validation was halted after {0} lines due to the following error: {1}", lineNumber.ToString("#,##0"), ex.Message);
                FireStatusEvent(Severity.ERROR, msg);
                errorMessage = msg;
                Errors++;
            }

            return success;
        }

        /// <summary>
        /// Loads the stylesheet and writes the output file, returning true only if the transform
        /// finished. A missing input or XSLT path returns false without raising Errors, so the
        /// finally block leaves any existing output file untouched.
        /// </summary>
        public bool TransformXmlFile(out string errorMessage)
        {
            bool success = false;
            Errors = 0;
            Warnings = 0;
            errorMessage = null;

            try
            {
                if (FileNamePathIsValid(InputXmlFileNamePath, "Input XML") && FileNamePathIsValid(XsltFileNamePath, "XSLT"))
                {
                    // A new compiled transform is built on each call, so a changed stylesheet or
                    // debug flag takes effect; EnableXsltDebug must be set before the call.
                    xslt = new XslCompiledTransform(EnableXsltDebug);

                    xslt.Load(this.XsltFileNamePath);

                    IntervalTimer it = new IntervalTimer();
                    xslt.Transform(this.InputXmlFileNamePath, this.TransformedXmlFileNamePath);
                    it.Stop();
                    FireStatusEvent(Severity.INFORMATION, string.Format("The transformation of {0} to {1} took {2}", InputXmlFileNamePath, TransformedXmlFileNamePath, it.ToString()));

                    success = true;
                }
            }
            catch (XmlException xmle)
            {
                // XmlException is caught before the general handler so its line and position can
                // be reported; SourceUri names the document that failed to parse.
                string msg = string.Format("Transformation was halted due to an XML error at LineNumber: {0}, LinePosition: {1}, Description: {2} in the XSLT file {3}", xmle.LineNumber.ToString("#,##0"), xmle.LinePosition.ToString("#,##0"), xmle.Message, xmle.SourceUri);
                FireStatusEvent(Severity.ERROR, msg);
                errorMessage = msg;
                Errors++;
            }
            catch (XsltException xslte)
            {
                // XsltException, which includes stylesheet compile errors, reports its position
                // the same way.
                string msg = string.Format("Transformation was halted due to an XSLT error at LineNumber: {0}, LinePosition: {1}, Description: {2} in the XSLT file {3}", xslte.LineNumber.ToString("#,##0"), xslte.LinePosition.ToString("#,##0"), xslte.Message, xslte.SourceUri);
                FireStatusEvent(Severity.ERROR, msg);
                errorMessage = msg;
                Errors++;
            }
            catch (Exception ex)
            {
                string msg = string.Format("Transformation was halted due to the following error: {0}", ex.Message);
                FireStatusEvent(Severity.ERROR, msg);
                errorMessage = msg;
                Errors++;
            }
            finally
            {
                // Any error deletes the output path, whether it is partly written or left from an
                // earlier run, so a failed run does not leave a stale or partial file; a failed
                // delete is only reported.
                if (Errors > 0)
                {
                    try
                    {
                        if (File.Exists(this.TransformedXmlFileNamePath))
                        {
                            File.Delete(this.TransformedXmlFileNamePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        FireStatusEvent(Severity.ERROR, string.Format("Failed to delete broken transformed file {0}: Reason {1}", TransformedXmlFileNamePath, ex.Message));
                    }
                }
            }

            return success;
        }

        private void SetValidationDefaults()
        {
            // Set up default values
            this.UseTraceIt = true;
            this.EnableXsltDebug = false;
            // Each assignment sets the public property and the reader settings together; later
            // changes to the public properties reach the reader settings when validation starts.
            this.validationSettings.ConformanceLevel = this.ConformanceLevel = ConformanceLevel.Document;
            this.validationSettings.IgnoreComments = this.IgnoreComments = true;
            this.validationSettings.IgnoreWhitespace = this.IgnoreWhitespace = true;
            this.validationSettings.ValidationType = this.ValidationType = ValidationType.Schema;
            this.validationSettings.ValidationFlags = this.XmlSchemaValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema;
            this.validationSettings.ValidationEventHandler += new ValidationEventHandler(this.ValidationEventHandlerProxy);
        }

        /// <summary>
        /// Sends an ERROR status for a null, empty or missing path but never touches the counters;
        /// each caller decides whether to count it.
        /// </summary>
        private bool FileNamePathIsValid(string fileNamePath, string fileType)
        {
            bool valid = false;

            if (!string.IsNullOrEmpty(fileNamePath))
            {
                if (File.Exists(fileNamePath))
                {
                    valid = true;
                }
                else
                {
                    FireStatusEvent(Severity.ERROR, string.Format("File {0} doesn't exist.", fileNamePath));
                }
            }
            else
            {
                FireStatusEvent(Severity.ERROR, string.Format("{0} file has not been specified.", fileType));
            }

            return valid;
        }

        private List<string> validationErrorMessages = new List<string>();

        private List<string> schemaFileNamePaths = new List<string>();

        /// <summary>
        /// Runs for each validation event raised during XmlReader.Read. It counts the event,
        /// records the formatted text for ValidateAgainstSchemas, forwards the raw event to
        /// subscribers and then optionally traces it.
        /// </summary>
        private void ValidationEventHandlerProxy(object sender, ValidationEventArgs e)
        {
            string message = string.Format("Line: {0}, Position: {1} - {2}", e.Exception.LineNumber.ToString("#,##0"), e.Exception.LinePosition.ToString("#,##0"), e.Message);

            if (e.Severity == XmlSeverityType.Warning)
            {
                Warnings++;
            }

            if (e.Severity == XmlSeverityType.Error)
            {
                Errors++;
            }

            validationErrorMessages.Add(message);

            if (ValidationEventHandler != null)
            {
                this.ValidationEventHandler(sender, e);
            }

            if (this.UseTraceIt)
            {
                switch (e.Severity)
                {
                    case XmlSeverityType.Error:
                        TraceIt.Singleton.LogWarn("Validation error message: {0}", message);
                        break;
                    case XmlSeverityType.Warning:
                        TraceIt.Singleton.LogWarn("Validation warning message: {0}", message);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Subscribers are called first, on the caller's thread, before anything is traced.
        /// </summary>
        private void FireStatusEvent(Severity severity, string status)
        {
            if (this.StatusEventHandler != null)
            {
                this.StatusEventHandler(severity, status);
            }

            // The first traced status creates the TraceIt singleton and its worker thread.
            // INFORMATION is sent as Verbose, which TraceIt's default Information level drops, so
            // summary and timing messages reach trace output only after Level is lowered.
            if (UseTraceIt)
            {
                switch (severity)
                {
                    case Severity.INFORMATION:
                        TraceIt.Singleton.LogVerbose(status);
                        break;
                    case Severity.WARNING:
                        TraceIt.Singleton.LogWarn(status);
                        break;
                    case Severity.ERROR:
                    case Severity.CRITICAL:
                        TraceIt.Singleton.LogError(status);
                        break;
                    default:
                        break;
                }
            }
        }

        private void RemoveAllSchemas()
        {
            // Copies the schemas into an ArrayList first, so removing them does not change the
            // collection being enumerated.
            foreach (XmlSchema schema in new ArrayList(this.validationSettings.Schemas.Schemas()))
            {
                this.validationSettings.Schemas.Remove(schema);
            }
        }
    }
}
