using System;
using System.IO;
using System.Xml;
using Xunit;

namespace MailWasherPro.Tests
{
    public class FTBridgeTests
    {
        private static FTBridge.FTBridge NewBridge()
        {
            // As ActivateKey.RegisterThread creates it.
            return new FTBridge.FTBridge(Path.GetTempPath(), "ABCD-EFGH-IJKL", "7", 3);
        }

        [Fact]
        public void ActivationIsRefusedAsAnInvalidKey()
        {
            using (FTBridge.FTBridge bridge = NewBridge())
            {
                bridge.ActivationRequest();
                string cert = bridge.GetXMLCertificate();

                // ActivateKey.CheckCertificate: no <registration> certificate, but an <error>
                // reply whose code is 221 or 223, which it maps to InvalidKey.
                Assert.Equal(-1, cert.IndexOf("<registration>", StringComparison.OrdinalIgnoreCase));
                Assert.StartsWith("<error>", cert, StringComparison.OrdinalIgnoreCase);
                XmlDocument reply = new XmlDocument();
                reply.LoadXml(cert);
                Assert.Contains(reply.SelectSingleNode("error/code").InnerText, new[] { "221", "223" });
            }
        }

        [Fact]
        public void DisposeReleasesTheManagerOnce()
        {
            FTBridge.FTBridge bridge = NewBridge();
            bridge.ActivationRequest();
            bridge.Dispose();
            // A second free of the manager would abort the process.
            bridge.Dispose();
            // The bridge no longer holds a manager.
            Assert.Throws<NullReferenceException>(() => bridge.GetXMLCertificate());
        }
    }
}
