using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.XPath;

namespace LorlaRex
{
    /// <summary>
    /// The main class to manage the connection with a soltatro project. 
    /// Allows you to get in syncronization the project with running SOLTATRO.
    /// It saves the original representation of a project, and using the method Synchronize,
    /// it keeps up with all the changes made in Drivers section of application, and in SOLTATRO.
    /// </summary>
    public class SOLTATROProjectConnector
    {
        private SOLTATROProject Project;
        private SOLTATROProject OriginalProject;

        /// <summary>
        /// Creates a new SOLTATROProjectConnector opening the project at the specified path.
        /// Use it, when you want start collaborating with LorlaRex.
        /// </summary>
        /// <param name="projectPath">the path that contains the prj file of the project.</param>
        internal SOLTATROProjectConnector(string projectPath)
        {
            // The path is lowered before the project files are looked up.
            projectPath = projectPath.ToLower();

            var prjFilenameList = SOLTATROProjectPath.GetProjectFilenames(projectPath);

            // When several project files exist, only the first is opened.
            if (prjFilenameList.Count == 0)
                throw new SOLTATROException(string.Format("None project found in \"{0}\"", projectPath));

            this.Project = new SOLTATROProject(prjFilenameList[0]);
            // OriginalProject is the baseline both diffs are taken from. Synchronize patches it
            // with the merged changes, so each later call compares against the last synchronized
            // state.
            this.OriginalProject = this.Project.Clone();
        }

        /// <summary>
        /// Leaf, Variable, Device
        /// </summary>
        public ObservableCollection<SOLTATRODriver> Drivers
        {
            get { return Project.Drivers; }
        }

		/// <summary>
        /// Structured TAG, Recipe tags for database
		/// </summary>
        public ObservableCollection<SOLTATROStructurePrototype> Structures
        {
			get { return Project.Structures; }
        }

        /// <summary>
        /// Integer, Float, Integer Setting Point, Float Setting Point, Custom labels
        /// </summary>
        public ObservableCollection<SOLTATROVariable> Variables
        {
			get { return Project.Variables; }
        }

		/// <summary>
		/// Closes the connected project
		/// </summary>
		public void CloseProject()
		{
			LorlaRex.Instance.CloseProject();
		}

        /// <summary>
        /// Synchronizes the project managed by this connector with the changes, that can be made in the drivers section of SOLTATRO application and the SOLTATRO runtime.
        /// It gets all changes and applies them in the current project representation.
        /// </summary>
        public void Synchronize()
        {
			// save the connected project inside SOLTATRO before performing sychronization
			LorlaRex.Instance.SaveAllProjectsInSOLTATRO();
			
			// create a project for the new changes in SOLTATRO
            SOLTATROProject soltatroProject = new SOLTATROProject(this.Project.ProjectPath);
            
			// calculate the difference between the project saved and project 
            // in SOLTATRO
            List<KeyValuePair<string, string>> soltatroDiff = this.OriginalProject.Diff(soltatroProject);

            // calculate the difference beetwen the project saved and the
            // current project representation
            List<KeyValuePair<string, string>> tagWiseDiff = this.OriginalProject.Diff(this.Project);

            // I have to take changes from both the project in SOLTATRO and
            // from this project
            var mergeDiff = MergeUtils.MergeDiff(soltatroDiff, tagWiseDiff);

            // I have to apply changes to the origina project in order to
            // clone this project to the soltatro project and calc right diff after
            this.OriginalProject.ApplyPatch(mergeDiff);

            // if the merge diff differs from the original diff, recalculate it
            if (!SOLTATRODiff.Equal(mergeDiff, tagWiseDiff))
            {
                // The baseline now holds the merged result, so this diff is taken again against
                // it.
                tagWiseDiff = this.Project.Diff(this.OriginalProject);
            }

            // I have to apply changes to this project
            this.Project.ApplyPatch(tagWiseDiff);
            
            if (!SOLTATRODiff.Equal(mergeDiff, soltatroDiff))
            {
                // Likewise, the changes written to SOLTATRO's files are recomputed against the
                // merged baseline.
                soltatroDiff = soltatroProject.Diff(this.OriginalProject);
            }

            // then I have to apply the diff to the other soltatro project
            SOLTATROProjectPatch patch = new SOLTATROProjectPatch(soltatroProject, soltatroDiff);
            // This writes the patched realtime DB and driver files under soltatroProject's path.
            patch.Apply();
        }
    }
}
