/*
 * Holds one row of a list that mixes projects and workspaces, using ProjectID alone to decide
 * which kind the row is. A positive ProjectID marks a project, and any other value marks a
 * workspace. ItemName and the two Visibility properties all follow from that one test.
 */
using System.Windows;

namespace FenreNia.UserControls
{
    public class ProjectListItem
    {
        public int ProjectID { get; set; }
        public int WorkSpaceID { get; set; }
        public string ProjectName { get; set; }
        public string WorkspaceName { get; set; }
        public string ItemName
        {
            get
            {
                // For example, ProjectID 5 returns ProjectName, but ProjectID 0 returns
                // WorkspaceName even if ProjectName is set.
                if (ProjectID > 0)
                {
                    return ProjectName;
                }
                else
                {
                    return WorkspaceName;
                }
            }
        }
        public bool IsProject
        {
            get
            {
                // This is the same ProjectID > 0 test that ItemName uses, so the two stay in
                // agreement.
                if (ProjectID > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// switcher of visibilty
        /// </summary>
        public Visibility ProjectVisiblity
        {
            get
            {
                if (!IsProject)
                {
                    // Collapsed, not Hidden, so a workspace row gives up the project element's
                    // layout space.
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// switcher of visibilty
        /// </summary>
        public Visibility WorkSpaceVisiblity
        {
            // This is always the opposite of ProjectVisiblity, so exactly one of the two is
            // Visible.
            get
            {
                if (!IsProject)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
    }
}
