/*
 * Holds the data sent with a serial activation, the local machine name, and writes it as
 * data-contract XML through one serializer that all instances share.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Cyvaza.Licensing {
    [Serializable]
    [DataContract(Namespace = "http://ns.licensing-vendor.example/2014/licensing")]
    class SerialActivationContext {

        private static readonly DataContractSerializer _serializer =
            new DataContractSerializer(typeof (SerialActivationContext));

        /// <summary>
        /// Each new instance is stamped with the current machine name; the setter can replace it.
        /// </summary>
        public SerialActivationContext() {
            MachineName = Environment.MachineName;
        }

        [DataMember]
        public string MachineName { get; set; }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            // Disposing the writer flushes it, so the builder holds the full XML before it is
            // read.
            using (XmlWriter writer = XmlWriter.Create(sb)) {
                _serializer.WriteObject(writer, this);
            }
            return sb.ToString();
        }
    }
}
