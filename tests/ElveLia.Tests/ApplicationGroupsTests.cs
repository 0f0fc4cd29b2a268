/*
 * Feeds hand-built process entries to ApplicationGroups.Build and checks the result: which
 * processes share a group, group order, summed memory, window presence and the protected flag. P
 * fills in 10 MB and a nonzero start tick by default. Ids turns the groups into arrays of ids, so
 * one assertion checks both grouping and order.
 */
using System.Linq;
using Xunit;

namespace ElveLia.Tests
{
    // Só caminhos do Windows que dão o mesmo resultado no Windows e no Mono, onde Path não separa '\'.
    public class ApplicationGroupsTests
    {
        static ProcessEntry P(int id, string path, double mb = 10, long ticks = 1000, string name = null, string title = null)
        {
            return new ProcessEntry { Id = id, StartTicks = ticks, Path = path, MemoryMb = mb, Name = name, Title = title };
        }

        static int[][] Ids(System.Collections.Generic.List<ApplicationGroup> groups)
        {
            return groups.Select(g => g.Processes.Select(p => p.Id).ToArray()).ToArray();
        }

        [Fact]
        public void GroupsProcessesByExecutableAndLeavesTheGameOut()
        {
            // Process 21 runs the game's executable, so it is left out along with the game instead
            // of forming a group.
            var game = P(20, @"C:\Games\Jogo\jogo.exe");
            var groups = ApplicationGroups.Build(new[] {
                P(11, @"c:\program files\App\APP.EXE", 50), P(10, @"C:\Program Files\App\app.exe", 100),
                game, P(21, @"C:\Games\Jogo\jogo.exe", 300), P(30, @"C:\Tools\tool.exe", 500) }, game);
            // The two app.exe paths differ only in case, yet they form one group listed as 10 then
            // 11. The 500 MB tool group comes first, and the app group's memory is 100 + 50 = 150.
            Assert.Equal(new[] { new[] { 30 }, new[] { 10, 11 } }, Ids(groups));
            Assert.Equal(150, groups[1].MemoryMb);
            Assert.DoesNotContain(groups, g => g.IsProtected);
        }

        [Fact]
        public void ProtectedApplicationsSortLast()
        {
            const string package = @"C:\Program Files\WindowsApps\OpenAI.ChatGPT_1.2025.1.0_x64__2p2nqsd0c76g0\";
            var groups = ApplicationGroups.Build(new[] {
                P(40, null, 900, name: "svchost.exe"),
                P(41, @"C:\Program Files\elveLia\elveLia.exe", 800),
                P(42, @"C:\Users\u\AppData\Local\Callavia\Callavia.exe", 700),
                P(43, @"C:\Users\u\AppData\Local\Programs\OpenAI\Codex\codex.exe", 600),
                P(44, package + @"app\ChatGPT.exe", 500), P(45, package + @"app\resources\helper.exe", 400),
                P(46, @"C:\Tools\old.exe", 300, ticks: 0),
                P(50, @"C:\Tools\small.exe", 1) }, null);
            Assert.Equal(50, groups[0].Processes.Single().Id);
            Assert.False(groups[0].IsProtected);
            // These are the pathless entry, the elveLia.exe entry, the two AppData programs, the
            // package folder's two executables as one group, and the entry with zero start ticks.
            // Only 50 stays unprotected, and it sorts first.
            Assert.Equal(6, groups.Count(g => g.IsProtected));
            var chatGpt = groups.Single(g => g.Name == "ChatGPT");
            Assert.Equal(new[] { 44, 45 }, chatGpt.Processes.Select(p => p.Id));
            // With no path, the group name comes from the process name with .exe removed.
            Assert.Equal("svchost", groups.Single(g => g.Processes[0].Id == 40).Name);
        }

        [Fact]
        public void RepeatedEntriesOfOneProcessAreMerged()
        {
            var groups = ApplicationGroups.Build(new[] {
                P(60, @"C:\Apps\a.exe", 100), P(60, @"C:\Apps\a.exe", 120, title: "Janela"),
                P(60, @"C:\Apps\a.exe", 90, ticks: 2000),
                P(61, @"C:\Apps\b.exe", 5), P(61, @"C:\Apps\c.exe", 5) }, null);
            // Id 60 entries with equal start ticks collapse into one. The total of 210 = 120 + 90
            // shows that only the 120 MB copy counts, while ticks 2000 is a second instance. Id
            // 61, reported with two different paths, becomes one protected group.
            Assert.Equal(new[] { new[] { 60, 60 }, new[] { 61 } }, Ids(groups));
            Assert.Equal(210, groups[0].MemoryMb);
            Assert.True(groups[0].HasWindow);
            Assert.True(groups[1].IsProtected);
        }
    }
}
