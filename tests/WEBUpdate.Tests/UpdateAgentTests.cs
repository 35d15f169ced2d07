/*
 * These tests check the comparison of a server file list against a local one, written as two XML
 * files in a fresh temp folder. Of the four server files, a (1.1 over 1.0) and d (1.10 over 1.9,
 * compared by number rather than text) are newer, and c is missing locally. b is at the same
 * version and is skipped. That gives 3 entries, keyed 0 to 2, each with an unset third slot. A
 * missing server file must give -1 from both methods.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

namespace WEBUpdate.Tests
{
    public class UpdateAgentTests
    {
        [Fact]
        public void CheckForUpdate_ListsNewAndHigherVer_AndAvailableNumAgrees()
        {
            string dir = Path.Combine(Path.GetTempPath(), "webupdate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string server = Path.Combine(dir, "server.xml"), local = Path.Combine(dir, "local.xml");
            File.WriteAllText(server, "<AutoUpdater><Files><File Name='a' Ver='1.1'/><File Name='b' Ver='1.0'/><File Name='c' Ver='1.0'/><File Name='d' Ver='1.10'/></Files></AutoUpdater>");
            File.WriteAllText(local, "<AutoUpdater><Files><File Name='a' Ver='1.0'/><File Name='b' Ver='1.0'/><File Name='d' Ver='1.9'/></Files></AutoUpdater>");
            try
            {
                var agent = new UpdateAgent();
                Hashtable list;
                Assert.Equal(3, agent.CheckForUpdate(server, local, out list));
                Assert.Equal(new[] { "a", "1.1", null }, (string[])list[0]);
                Assert.Equal(new[] { "c", "1.0", null }, (string[])list[1]);
                Assert.Equal(new[] { "d", "1.10", null }, (string[])list[2]); // 1.10 比 1.9 新
                Assert.Equal(3, agent.availableNum(server, local, out list));

                Assert.Equal(-1, agent.CheckForUpdate(Path.Combine(dir, "none.xml"), local, out list));
                Assert.Equal(-1, agent.availableNum(Path.Combine(dir, "none.xml"), local, out list));
            }
            finally
            {
                // Runs in finally so a failed assertion still removes the temp folder.
                Directory.Delete(dir, true);
            }
        }
    }
}
