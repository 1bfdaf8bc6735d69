/*
 * Checks that a volume change for a known member reaches the pipe reader as a UserVolume request,
 * read back in the type-name-then-XML format PipeProxy writes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ZENTERIXLocalTaf;
using Xunit;

namespace LansaRia.Tests
{
    public class PipeProxyTests
    {
        [Fact]
        public async Task memberVolumeReachesBusinessProcess()
        {
            UsersManager userMgr = TestApp.start().userMgr;
            try
            {
                userMgr.addUser(301, "v", false, false);
                // Uid 302 was never added; since the first request read must be 301's, this call
                // sends nothing.
                userMgr.SetUserVolumeValue(302, 10);
                userMgr.SetUserVolumeValue(301, 80);

                (string typeName, string xml) = await Task.Run(() =>
                {
                    // ReadString blocks until data arrives, so the read runs on a pool thread
                    // bounded to 10 s.
                    TestApp.business.readRequest(out string typeName, out string xml);
                    return (typeName, xml);
                }).WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal("UserVolume", typeName);
                UserVolume volume = (UserVolume)new XmlSerializer(typeof(UserVolume)).Deserialize(new StringReader(xml));
                Assert.Equal((301L, 80), (volume.lUid, volume.iVolume));
            }
            finally
            {
                userMgr.stopAllStream();
            }
        }
    }
}
