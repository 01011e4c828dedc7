using System.IO;
using System.Linq;
using Xunit;

namespace LorlaRex.Tests
{
    public class SessionTests : StudioTest
    {
        [Fact]
        public void UpdateReadsTheStudiosProjectsAndTheActiveOne()
        {
            // Opening a connector on the file opens the project in the studio.
            LorlaRex.Instance.MakeProjectConnector(WriteProject());

            LorlaRex.Instance.Update();
            var active = LorlaRex.Instance.ActiveProject;
            Assert.Equal("plant", active.Title);
            Assert.Equal(ProjectFile, active.Path);
            Assert.Equal(1, LorlaRex.Instance.LoadedProjects.Count(p => p.IsActive));

            // With no project marked active, ActiveProject is null, yet the project stays among
            // the loaded ones.
            Studio.Projects.ForEach(p => p.IsActive = false);
            LorlaRex.Instance.Update();
            Assert.Null(LorlaRex.Instance.ActiveProject);
            Assert.Contains(active, LorlaRex.Instance.LoadedProjects);
        }

        [Fact]
        public void CheckIsReadyWhileTheStudioRuns()
        {
            Assert.True(LorlaRex.Instance.CheckIsReady(1));
        }

        [Fact]
        public void NewProjectReturnsThePathOfAProjectThatOpens()
        {
            var path = LorlaRex.Instance.NewProject("Empty", "fresh", Folder, "Win32", 800, 600, "licence.lic");

            Assert.Equal(Path.Combine(Folder, "fresh.hmiprj"), path);
            var connector = LorlaRex.Instance.MakeProjectConnector(path);
            Assert.Empty(connector.Drivers);
            Assert.Empty(connector.Variables);
            Assert.Equal("800", Load(path).SelectSingleNode("/Project/ScreenResolutionWidth").InnerText);
            LorlaRex.Instance.Update();
            Assert.Equal("fresh", LorlaRex.Instance.ActiveProject.Title);
        }

        [Fact]
        public void StartImportHandsTheStudioTheFileAndTheDriver()
        {
            var connector = LorlaRex.Instance.MakeProjectConnector(WriteProject());
            var symbols = Path.Combine(Folder, "symbols.xml");

            connector.Drivers[0].StartImport(symbols);

            Assert.Equal(LorlaRexICPMessage.START_IMPORT, Studio.Commands.Last());
            Assert.Equal(symbols, Studio.LastImportPath);
            Assert.Equal("KEB", Studio.LastImportDriver);
        }

        [Fact]
        public void CloseProjectClosesItInTheStudio()
        {
            var connector = LorlaRex.Instance.MakeProjectConnector(WriteProject());

            connector.CloseProject();

            Assert.Equal(LorlaRexICPMessage.CLOSE_PROJECT, Studio.Commands.Last());
            Assert.DoesNotContain(Studio.Projects, p => p.Path == ProjectFile);
        }
    }
}
