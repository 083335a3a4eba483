/*
 * Saves an object of type T to a file and restores it, either with the binary formatter or as SOAP
 * XML, and can pick the restore format from the file extension. Each method catches its own
 * exceptions and logs them through TraceIt. Callers therefore see only a false return from a save
 * or default(T) from a restore. Assemblies are matched by simple name, so type lookups during
 * deserialization ignore the assembly version.
 */
namespace Telderix.Applications.Common {
    using System;
    using System.IO;
    using System.Runtime.Serialization.Formatters;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Runtime.Serialization.Formatters.Soap;

    /// <summary>
    /// RestoreSettings tests against these extension constants, so files meant for automatic
    /// restore need one of them.
    /// </summary>
    public static class Serializer<T> {
        #region Public vars
        public const string defaultXmlExtension = ".tpconfig";
        public const string defaultBinaryExtension = ".tpconfigbin";
        #endregion



        public static bool SaveBinarySettings(string fileNamePath, T theType) {
            bool ret = true;


            try {
                using (FileStream fs = new FileStream(fileNamePath, System.IO.FileMode.OpenOrCreate)) {
                    BinaryFormatter binFormatter = new BinaryFormatter { AssemblyFormat = FormatterAssemblyStyle.Simple };

                    // Reset the contents.
                    fs.SetLength(0);

                    binFormatter.Serialize(fs, theType);
                }
            } catch (Exception ex) {
                TraceIt.Singleton.LogError("Exception caught saving file {0}. Error={1}", fileNamePath, Util.ShowAllExceptions(ex, false));
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns default(T) both when the file is missing and when reading or casting fails, so a
        /// null result for a reference type does not tell which of these happened.
        /// </summary>
        public static T RestoreBinarySettings(string fileNamePath) {
            T t = default(T);

            try {
                if (File.Exists(fileNamePath)) {
                    BinaryFormatter theFormatter = new BinaryFormatter();
                    theFormatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
                    // FileShare.ReadWrite lets the file be read while another process still has it
                    // open for writing.
                    using (FileStream fs = new FileStream(fileNamePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                        // Reads the whole object graph with no header handler; if the root object
                        // is not a T the cast throws, and the catch below logs it.
                        t = (T)theFormatter.UnsafeDeserialize(fs, null);
                    }
                } else {
                    TraceIt.Singleton.LogError("File doesn't exist: {0}", fileNamePath);
                }
            } catch (Exception ex) {
                TraceIt.Singleton.LogError("Exception caught restoring file {0}. Error={1}", fileNamePath, Util.ShowAllExceptions(ex, false));
            }

            return t;
        }
        public static bool SaveSoapSettings(string fileNamePath, T theType) {
            bool ret = true;


            try {
                using (FileStream fs = new FileStream(fileNamePath, System.IO.FileMode.OpenOrCreate)) {
                    SoapFormatter theFormatter = new SoapFormatter {
                        AssemblyFormat = FormatterAssemblyStyle.Simple
                    };

                    // Reset the contents.
                    fs.SetLength(0);

                    theFormatter.Serialize(fs, theType);
                }
            } catch (Exception ex) {
                TraceIt.Singleton.LogError("Exception caught saving file {0}. Error={1}", fileNamePath, Util.ShowAllExceptions(ex, false));
                ret = false;
            }

            return ret;
        }

        public static T RestoreSoapSettings(string fileNamePath) {
            T t = default(T);

            try {
                if (File.Exists(fileNamePath)) {
                    SoapFormatter theFormatter = new SoapFormatter();
                    theFormatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
                    // Same sharing rule as the binary reader, so a file still held open elsewhere
                    // can be read.
                    using (FileStream fs = new FileStream(fileNamePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                        t = (T)theFormatter.Deserialize(fs);
                    }
                } else {
                    TraceIt.Singleton.LogError("File doesn't exist: {0}.", fileNamePath);
                }
            } catch (Exception ex) {
                TraceIt.Singleton.LogError("Exception caught restoring file {0}. Error={1}", fileNamePath, Util.ShowAllExceptions(ex, false));
            }

            return t;
        }

        /// <summary>
        /// The extension match ignores case because of ToLower. ".tpconfigbin" goes to the binary
        /// reader, ".tpconfig" to the SOAP reader, and anything else is logged and yields
        /// default(T); for example "a.TPCONFIG" is restored as SOAP.
        /// </summary>
        public static T RestoreSettings(string fileNamePath) {
            if (fileNamePath.ToLower().EndsWith(defaultBinaryExtension)) {
                return Serializer<T>.RestoreBinarySettings(fileNamePath);
            } else if (fileNamePath.ToLower().EndsWith(defaultXmlExtension)) {
                return Serializer<T>.RestoreSoapSettings(fileNamePath);
            } else {
                TraceIt.Singleton.LogError("Can't restore file {0} as it doesn't have a standard extension. Either {1} or {2}", fileNamePath, defaultBinaryExtension, defaultXmlExtension);
            }

            return default(T);
        }

    }
}
