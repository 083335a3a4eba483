/*
 * Carries one message between processes: a command, a topic, the sender's user name and machine, a
 * timestamp, a response string and a dictionary of string pairs. The constructors stamp the sender
 * and time from the local environment. ToBuffer and FromBuffer convert a message to and from a
 * compact binary layout, and the SOAP pair does the same through SoapFormatter. DeepCopy gives an
 * independent instance.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Soap;
using System.Text;

namespace Telderix.Applications.Common
{
    [Serializable]
    public class Sdd
    {
        /// <summary>
        /// StringDictionary compares keys without regard to case and rejects null keys; values may
        /// be null.
        /// </summary>
        private StringDictionary data;
        private string who;
        private string where;
        private string topic;
        private DateTime when;
        private string command;
        private string response;

        public string this[string key]
        {
            get { return this.data[key]; }
            set { this.data[key] = value; }
        }

        #region Constructors
        public Sdd(object command)
        {
            this.InitialiseSdd(command, "");
        }

        public Sdd(object command, object topic)
        {
            this.InitialiseSdd(command, topic);
        }
        #endregion

        public string Who
        {
            get { return this.who; }
        }

        public string Where
        {
            get { return this.where; }
        }

        public string Topic
        {
            get { return this.topic; }
        }

        public DateTime When
        {
            get { return this.when; }
        }

        public string Command
        {
            get { return this.command; }
        }

        public string Response
        {
            get { return this.response; }
            set { this.response = value; }
        }
         
        public StringDictionary Data
        {
            get { return this.data; }
        }

        public void Add(object key, object value)
        {
            // The key is converted with ToString, so a null key throws. A null value is stored as
            // null rather than as a string.
            this.data[key.ToString()] = value != null ? value.ToString() : null;
        }

        public string GetValue(string key)
        {
            string rv = null;
            if (this.data.ContainsKey(key))
            {
                rv = this.data[key];
            }
            return rv;
        }

        public string ToString(string filter)
        {
            string returnString = null;

            // Matching ignores case, so Header or DATA selects a part. Any other filter returns
            // the full text, and a null filter throws.
            switch (filter.ToLower())
            {
                case "header":
                    returnString = this.HeaderToString();
                    break;
                case "data":
                    returnString = this.DataToString();
                    break;
                default:
                    returnString = this.ToString();
                    break;
            }

            return returnString;
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", this.HeaderToString(), this.DataToString());
        }

        /// <summary>
        /// The layout, in order, is: command, topic, who, where, the timestamp as an Int64 from
        /// DateTime.ToBinary, response, an Int32 pair count, then the key and value of each pair.
        /// FromBuffer reads in the same order, so any change here must be mirrored there.
        /// </summary>
        public static byte[] ToBuffer(Sdd sdd)
        {
            byte[] buffer;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memoryStream, Encoding.UTF8))
                {
                    WriteString(writer, sdd.command);
                    WriteString(writer, sdd.topic);
                    WriteString(writer, sdd.who);
                    WriteString(writer, sdd.where);
                    writer.Write(sdd.when.ToBinary());
                    WriteString(writer, sdd.response);

                    writer.Write(sdd.data.Count);
                    foreach (DictionaryEntry entry in sdd.data)
                    {
                        WriteString(writer, (string)entry.Key);
                        WriteString(writer, (string)entry.Value);
                    }

                    // Flushing before ToArray makes sure everything the writer holds has reached
                    // the memory stream.
                    writer.Flush();
                    buffer = memoryStream.ToArray();
                }
            }

            return buffer;
        }

        public static Sdd FromBuffer(byte[] buffer)
        {
            Sdd sdd;

            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8))
            {
                string command = ReadString(reader);
                string topic = ReadString(reader);

                // Null header strings are replaced with empty ones because InitialiseSdd calls
                // ToString on both arguments. The constructor stamps the local user, machine and
                // time, which the next lines overwrite with the sender's values.
                sdd = new Sdd(command ?? "", topic ?? "");
                sdd.who = ReadString(reader);
                sdd.where = ReadString(reader);
                sdd.when = DateTime.FromBinary(reader.ReadInt64());
                sdd.response = ReadString(reader);

                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string key = ReadString(reader);
                    string value = ReadString(reader);
                    // A null key is skipped because the dictionary cannot store it, so its value
                    // is dropped.
                    if (key != null)
                    {
                        sdd.data[key] = value;
                    }
                }
            }

            return sdd;
        }

        public static byte[] ToSoapBuffer(Sdd sdd)
        {
            byte[] buffer;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                SoapFormatter soapFormatter = new SoapFormatter();
                // Simple assembly style records the assembly name without version details, so
                // deserialising does not need an exact assembly version match.
                soapFormatter.AssemblyFormat = FormatterAssemblyStyle.Simple;

                soapFormatter.Serialize(memoryStream, sdd);
                buffer = memoryStream.ToArray();
            }

            return buffer;
        }

        public static Sdd FromSoapBuffer(byte[] buffer)
        {
            Sdd sdd;

            using (MemoryStream memoryStream = new MemoryStream(buffer))
            {
                SoapFormatter soapFormatter = new SoapFormatter();
                soapFormatter.AssemblyFormat = FormatterAssemblyStyle.Simple;

                // The as cast yields null, rather than throwing, when the stream holds some other
                // type.
                sdd = soapFormatter.Deserialize(memoryStream, null) as Sdd;
            }

            return sdd;
        }

        /// <summary>
        /// Each string is preceded by a Boolean presence flag so that null survives the round trip;
        /// a non-null string follows in BinaryWriter's length-prefixed UTF-8 form. For example,
        /// null takes one byte, and "ab" takes four: the flag, a length of 2, then two bytes.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
            {
                writer.Write(value);
            }
        }

        private static string ReadString(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }

        private string HeaderToString()
        {
            return string.Format("Sdd came from '{0}'. Command type '{1}' on topic '{2}' from '{3}' at '{4}'. Response: '{5}'", 
                this.where, this.command, this.topic, this.who, this.when, this.response);
        }

        private string DataToString()
        {
            if (this.data.Count == 0)
            {
                return "Data: None.";
            }

            StringBuilder sb = new StringBuilder("Data: ");
            foreach (DictionaryEntry entry in this.data)
            {
                sb.AppendFormat("Key='{0}' Value='{1}', ", entry.Key, entry.Value == null ? "null" : entry.Value);
            }

            // Each pair adds a trailing comma and space, and the last two characters are cut off.
            // A single pair a=1 becomes Data: Key='a' Value='1'.
            return sb.ToString(0, sb.Length - 2);
        }

        /// <summary>
        /// Both arguments are turned into strings, so any non-null object can be passed;
        /// Sdd(command) uses an empty topic.
        /// </summary>
        private void InitialiseSdd(object command, object topic)
        {
            this.data = new StringDictionary();
            this.who = Environment.UserName;
            this.where = Environment.MachineName;
            this.topic = topic.ToString();
            this.command = command.ToString();
            this.when = DateTime.Now;
            this.Response = "";
        }

        /// <summary>
        /// Copies every header field and each pair into a new instance. The copy has its own
        /// dictionary, so editing either instance's data leaves the other unchanged.
        /// </summary>
        public Sdd DeepCopy()
        {
            Sdd copy = new Sdd(string.Copy(this.command));
            copy.topic = string.Copy(this.topic);
            copy.who = string.Copy(this.who);
            copy.where = string.Copy(this.where);
            copy.when = this.when;
            copy.Response = string.Copy(this.Response);

            foreach (DictionaryEntry entry in this.data)
            {
                copy[string.Copy((string)entry.Key)] = entry.Value != null ? string.Copy((string)entry.Value) : null;
            }

            return copy;
        }
    }
}
