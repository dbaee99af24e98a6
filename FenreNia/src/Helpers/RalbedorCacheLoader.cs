/*
 * Fetches projects and their data from RalbedorServicesManager and writes them into
 * RalbedorCacheStore. Single records are stored under an id key, and lists are stored under the
 * element type's full name. LoadCache runs BackgroundWorker_DoWork on a worker thread that checks
 * for cancellation between steps, while ReloadAll and ReloadProject run the same chain of Load
 * methods on the caller's thread. Each chain fetches the vali, matrix, group, requirement and test
 * run and step lists before the steps that resolve ids against them into nested detail objects.
 * BackgroundLoading decides whether each step reports a CacheLoadStatus through ProgressChanged.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using FenreNia.ViewModel;

namespace FenreNia.Helpers
{
    /// <summary>
    /// One loader owns one BackgroundWorker, and all its Load methods share that worker and the
    /// BackgroundLoading flag. A ReloadAll or ReloadProject call on the same instance therefore
    /// changes what a running worker reports.
    /// </summary>
    public class RalbedorCacheLoader
    {
        /// <summary>
        /// Configured only when the constructor gets loadProfiles true. With false, no DoWork
        /// handler is attached, so LoadCache starts a run that loads nothing.
        /// </summary>
        private BackgroundWorker backgroundWorker = new BackgroundWorker();

        /// <summary>
        /// Signature shared by the service fetchers passed to GetSelectedProjectsDetails: a
        /// nullable project id in, a list out.
        /// </summary>
        private delegate List<T> Callback<T>(int? projectID);

        /// <summary>
        /// Progress reporting turns on only when a progress handler is supplied, because
        /// BackgroundLoading becomes true together with it. The completion handler sees Cancelled
        /// true when a cancellation arrived, or when DoWork failed while the cache status was at
        /// most OnGoing.
        /// </summary>
        public RalbedorCacheLoader(ProgressChangedEventHandler progressChangedHandler, RunWorkerCompletedEventHandler runWorkerCompletedEventHandler, bool loadProfiles)
        {
            if (loadProfiles)
            {
                this.backgroundWorker.WorkerReportsProgress = true;
                this.backgroundWorker.WorkerSupportsCancellation = true;
                this.backgroundWorker.DoWork += new DoWorkEventHandler(this.BackgroundWorker_DoWork);

                if (progressChangedHandler != null)
                {
                    this.BackgroundLoading = true;
                    this.backgroundWorker.ProgressChanged += progressChangedHandler;
                }
                if (runWorkerCompletedEventHandler != null)
                {
                    this.backgroundWorker.RunWorkerCompleted += runWorkerCompletedEventHandler;
                }
            }
        }

        /// <summary>
        /// Checked by every Load step before it calls ReportProgress. ReloadAll sets it from its
        /// argument and leaves it false on success, which also silences later LoadCache runs of
        /// this loader. ReloadProject clears it.
        /// </summary>
        public bool BackgroundLoading { get; set; }

        /// <summary>
        /// Returns at once and leaves the loading to the worker thread. A call while a run is in
        /// progress does nothing, because RunWorkerAsync on a busy worker throws.
        /// </summary>
        public void LoadCache()
        {
            if (!backgroundWorker.IsBusy)
            {
                backgroundWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// True from RunWorkerAsync until the worker run ends. The synchronous ReloadAll and
        /// ReloadProject do not affect it.
        /// </summary>
        public bool IsBusy()
        {
            return backgroundWorker.IsBusy;
        }

        /// <summary>
        /// CancelAsync only raises CancellationPending, and DoWork sees it at its next check, so
        /// the step in progress still finishes. The one-second sleep blocks the calling thread,
        /// which is the worker thread itself when DoWork's catch block calls this.
        /// </summary>
        public void KillProcess()
        {
            backgroundWorker.CancelAsync();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Runs the full load synchronously on the calling thread, for every loaded project. Steps
        /// that finished before an exception keep their new cache entries. The exception is shown
        /// and logged, not rethrown, so a caller gets no failure signal from this method.
        /// </summary>
        public void ReloadAll(bool changeLoadingStatus)
        {
            try
            {
                BackgroundLoading = changeLoadingStatus;
                LoadProjectWorkSpaces();
                // The vali, text vali and matrix lists are kept in locals because
                // LoadComponentDetails resolves each component's ids against them.
                List<Vali> valis = LoadValiDetails();
                List<TextVali> textvalis = LoadTextValiDetails();
                List<Matrix> matrices = LoadMatrixDetails();
                // Components for all loaded projects replace the cached component list.
                LoadComponentDetails(valis, textvalis, matrices);                
                List<Analysis> analysses = LoadAnalysis();
                // Analysis details cost one service call per analysis, so the step is skipped when
                // no analysis came back.
                if (analysses != null && analysses.Count > 0)
                {
                    LoadAnalysisDetailsInBackGround(analysses, valis);
                }
                LoadFilesData();
                LoadUsers();
                LoadTags();
                // Groups are fetched without a project id and requirements for the loaded
                // projects. Both must exist before specifications, which nest them by id.
                List<Groups> groups = LoadGroupDetails();
                List<Requirements> requirements = LoadRequirementDetails();
                // A null project id with reload false replaces the specification and label lists
                // cached under those type keys.
                LoadSpecificationDetailsInBackGroundNew(groups, requirements, null, false);
                List<TestRuns> testRuns = null;
                List<TestSteps> testSteps = null;
                // When the test module is disabled, no test labels, procedures, runs or steps are
                // fetched, and the cached test lists keep whatever they held.
                if (!RalbedorHelper.Disable_Test_Module)
                {
                    // Runs and steps are fetched before procedures because LoadTestData resolves
                    // each procedure's run and step ids against these returned lists.
                    testRuns = LoadTestRuns(null, false);
                    testSteps = LoadTestSteps(null, false);
                    LoadTestData(testRuns, testSteps, null, false);
                }
                // Reached only when every step succeeded. The catch below clears loadingProjects
                // but leaves BackgroundLoading as set above.
                BackgroundLoading = false;
                RalbedorHelper.loadingProjects = false;
            }
            catch (Exception ex)
            {
                RalbedorHelper.loadingProjects = false;
                // getInnerException reduces a wrapped exception to its innermost message for the
                // prompt, while the log call keeps the full exception.
                RalbedorHelper.ShowPromptMessage("Try Relaoding cache again in sometime, failed to Load Cacahe with Error => " + getInnerException(ex));
                LoggingManager.Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reloads one project's data synchronously with progress reporting off. Workspaces, files,
        /// users and tags are not refreshed. With reload true, each per-project cached list drops
        /// that project's rows and takes the fresh ones. With false, fresh rows are put in front of
        /// the cached list, and any earlier rows of the same project stay beside them.
        /// </summary>
        public void ReloadProject(int projectID, bool reload)
        {

            try
            {
                BackgroundLoading = false;
                List<Vali> valis = LoadValiDetails(projectID);
                List<TextVali> textvalis = LoadTextValiDetails(projectID);
                List<Matrix> matrices = LoadMatrixDetails(projectID);
                // The valis, text valis and matrices passed here belong to this project alone. A
                // component link to another project's item finds no match and is dropped.
                LoadComponentDetailsForProject(valis, textvalis, matrices, projectID, reload);

                List<Analysis> analysses = LoadAnalysis(projectID);
                if (analysses != null && analysses.Count > 0)
                {
                    LoadAnalysisDetailsInBackGround(analysses, valis);
                }
                // Groups are still fetched without a project id, while requirements are this
                // project's only. Group requirement ids from other projects therefore find no
                // match.
                List<Groups> groups = LoadGroupDetails();
                List<Requirements> requirements = LoadRequirementDetails(projectID);
                LoadSpecificationDetailsInBackGroundNew(groups, requirements, projectID, reload);
                List<TestRuns> testRuns = null;
                List<TestSteps> testSteps = null;
                if (!RalbedorHelper.Disable_Test_Module)
                {
                    // With a project id, UpdateCacheStore returns the whole cached list, not just
                    // this project's rows, so procedure lookups see every cached run and step. For
                    // example, cached runs of project 5 plus fresh runs of project 7 are all
                    // passed on.
                    testRuns = LoadTestRuns(projectID, reload);
                    testSteps = LoadTestSteps(projectID, reload);
                    LoadTestData(testRuns, testSteps, projectID, reload);
                }
                RalbedorHelper.loadingProjects = false;
            }
            catch (Exception ex)
            {
                RalbedorHelper.loadingProjects = false;
                RalbedorHelper.ShowPromptMessage("Try Relaoding cache again in sometime, failed to Load Cache with Error => " + getInnerException(ex));
                LoggingManager.Log.Error(ex.Message, ex);
            }
        }
        /// <summary>
        /// Runs on the worker thread. Each step is skipped once CancellationPending is set, because
        /// the flag stays set for the rest of the run. Exceptions are caught here, so a failure
        /// reaches RunWorkerCompleted as Cancelled or as a normal completion, not through Error.
        /// </summary>
        void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!backgroundWorker.CancellationPending)
                {
                    LoadProjectWorkSpaces();
                }

                List<Vali> valis = new List<Vali>();
                List<TextVali> textvalis = new List<TextVali>();
                List<Matrix> matrices = new List<Matrix>();
                List<Analysis> analysses = new List<Analysis>();
                List<Groups> groups = new List<Groups>();
                List<Requirements> requirements = new List<Requirements>();
                // Left null because only LoadTestData reads them, and it runs only when both
                // fetches ran: a cancellation that skips either fetch also skips LoadTestData.
                List<TestRuns> testruns = null;
                List<TestSteps> teststeps = null;
                if (!backgroundWorker.CancellationPending)
                {
                    valis = LoadValiDetails();
                    textvalis = LoadTextValiDetails();
                    if (BackgroundLoading)
                    {
                        // Reported once both vali lists are in the cache.
                        this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectAnalysisValiLoaded);
                    }
                }
                if (!backgroundWorker.CancellationPending)
                {
                    matrices = LoadMatrixDetails();
                }

                if (!backgroundWorker.CancellationPending)
                {
                    LoadComponentDetails(valis, textvalis, matrices);
                }

                if (!backgroundWorker.CancellationPending)
                {
                    analysses = LoadAnalysis();
                }
                if ( !backgroundWorker.CancellationPending && analysses != null && analysses.Count > 0)
                {
                    LoadAnalysisDetailsInBackGround(analysses, valis);
                }
                // These three calls are not gated, so they still run after a cancellation request.
                LoadFilesData();
                // Users and tags as in ReloadAll, for creator and tag names.
                LoadUsers();
                LoadTags();
                if (!backgroundWorker.CancellationPending)
                {
                    groups = LoadGroupDetails();
                }
                if (!backgroundWorker.CancellationPending)
                {
                    requirements = LoadRequirementDetails();
                }
                if (!backgroundWorker.CancellationPending)
                {
                    // On this path specifications are loaded with reload false without the
                    // wrappers that ReloadAll goes through, which also report progress.
                    LoadSpecificationDetails(groups, requirements);
                }

                if (!RalbedorHelper.Disable_Test_Module)
                {
                    if (!backgroundWorker.CancellationPending)
                    {
                        testruns = LoadTestRuns(null, false);
                    }
                    if (!backgroundWorker.CancellationPending)
                    {
                        teststeps = LoadTestSteps(null, false);
                    }
                    if (!backgroundWorker.CancellationPending)
                    {
                        LoadTestData(testruns, teststeps, null, false);
                    }
                }
                // Setting e.Cancel makes RunWorkerCompleted report Cancelled whenever a
                // cancellation arrived, even after the last gated step.
                e.Cancel = backgroundWorker.CancellationPending;
                
            }
            catch (Exception ex)
            {
                // While the cache status is at most OnGoing, a failure is shown, the worker is
                // cancelled and the run is marked Cancelled. In a later status the failure is only
                // logged, and the run ends as an ordinary completion.
                if (RalbedorCacheManager.CacheLoadStatus <= CacheLoadStatus.OnGoing)
                {
                    RalbedorHelper.ShowPromptMessage("Try Relaoding cache again in sometime, failed to Load Cacahe with Error => " + getInnerException(ex));
                    KillProcess();
                    e.Cancel = true;
                }
                LoggingManager.Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Follows InnerException down to the deepest exception and returns its message. An outer
        /// exception wrapping a middle one that wraps a timeout yields only the timeout's message.
        /// ex must not be null.
        /// </summary>
        public string getInnerException(Exception ex)
        {
            if (ex.InnerException != null)
            {
                return getInnerException(ex.InnerException);
            }
            else
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Full-load path used by DoWork: labels, then specifications, for every loaded project. A
        /// null id with reload false replaces each cached list.
        /// </summary>
        private void LoadSpecificationDetails(List<Groups> groups, List<Requirements> requirements)
        {
            LoadSpecificationLabelDetails(null, false);
            LoadSpecificationDetails(groups, requirements, null, false);
        }

        /// <summary>
        /// Builds one SpecificationDetail per fetched specification, with its group tree and
        /// ungrouped requirements resolved from the lists passed in. The details are stored as a
        /// list under the SpecificationDetail type name. ProjectId tells UpdateCacheStore which
        /// rows a single-project reload replaces.
        /// </summary>
        private void LoadSpecificationDetails(List<Groups> groups, List<Requirements> requirements, int? projectID, bool reloadProject)
        {
            List<Specifications> specifications = GetSelectedProjectsDetails<Specifications>(projectID, RalbedorServicesManager.GetSpecifications);
            List<SpecificationDetail> specificationsViewList = new List<SpecificationDetail>();
            foreach (Specifications specification in specifications)
            {
                SpecificationDetail specificationView = new SpecificationDetail();
                LoadSpecification(specificationView, specification, specifications, groups, requirements);
                specificationsViewList.Add(specificationView);
            }
            UpdateCacheStore(specificationView => specificationView.ProjectId, reloadProject, specificationsViewList, projectID);
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectCollectionSpecificationsLoaded);
            }
        }

        /// <summary>
        /// Replaces the whole list stored under the full name of T, as given by
        /// typeof(T).ToString().
        /// </summary>
        private void updateDataCacheStore<T>(List<T> data)
        {
            RalbedorCacheStore.Remove<List<T>>(typeof(T).ToString());
            RalbedorCacheStore.Add<List<T>>(data, typeof(T).ToString());
        }

        /// <summary>
        /// Reads the list stored under the same type-name key that updateDataCacheStore and
        /// UpdateCacheStore use.
        /// </summary>
        private List<T> getDataFromCacheStore<T>()
        {
            return RalbedorCacheStore.Get<List<T>>(typeof(T).ToString());
        }

        /// <summary>
        /// With a project id, the service result is returned as it is. Without one, the labels of
        /// each loaded project are concatenated in the order GetLoadedProjectsIds gives, and no
        /// loaded project gives an empty list.
        /// </summary>
        private List<SpecificationLabel> GetSelectedProjectsSpecificationLabels(int? projectID)
        {
            List<SpecificationLabel> labels = new List<SpecificationLabel>();
            if (projectID != null)
                return RalbedorServicesManager.GetSpecificationLabels(projectID.Value);
            RalbedorHelper.GetLoadedProjectsIds().ForEach(id =>
            {
                labels.AddRange(RalbedorServicesManager.GetSpecificationLabels(id));
            });
            return labels;
        }

        /// <summary>
        /// Label details are cached as a list under the SpecificationLabelDetail type name, grouped
        /// by ProjectId for reloads.
        /// </summary>
        private void LoadSpecificationLabelDetails(int? projectID, bool reloadProject)
        {
            List<SpecificationLabel> specificationsLabels = GetSelectedProjectsDetails<SpecificationLabel>(projectID, RalbedorServicesManager.GetSpecificationLabels); 

            List<SpecificationLabelDetail> specificationsViewList = new List<SpecificationLabelDetail>();
            foreach (SpecificationLabel labels in specificationsLabels)
            {
                SpecificationLabelDetail labelsView = new SpecificationLabelDetail();
                LoadSpecificationLabel(labelsView, labels);
                specificationsViewList.Add(labelsView);
            }
            UpdateCacheStore(specificationView => specificationView.ProjectId, reloadProject, specificationsViewList, projectID);
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectSpecificationsLabelLoaded);
            };
        }
        /// <summary>
        /// LabelIds holds at most the single folder id. It stays null when the specification has no
        /// folder, and folder 12 gives the one-item list [12].
        /// </summary>
        private void LoadSpecification(SpecificationDetail specificationDetail, Specifications specification, List<Specifications> specifications, List<Groups> groups, List<Requirements> requirements)
        {
            specificationDetail.ID = specification.id;
            specificationDetail.ProjectId = specification.project;
            specificationDetail.Name = specification.name;
            List<int?> labelIds = null;
            if (specification.folder != null)
            {
                labelIds = new List<int?>();
                labelIds.Add(specification.folder.Value);
            }
            specificationDetail.LabelIds = labelIds;
            LoadGroupsAndRequirements(specificationDetail, specification.requirement_groups, groups, requirements);

        }
        /// <summary>
        /// Parent becomes a stub detail that carries only the parent's Id, not the parent's loaded
        /// detail. A label without a parent gets null.
        /// </summary>
        private void LoadSpecificationLabel(SpecificationLabelDetail labelDetail, SpecificationLabel label)
        {
            labelDetail.Id = label.id;
            labelDetail.ProjectId = label.project;
            labelDetail.Name = label.name;
            labelDetail.SpecificationIds = label.items;
            labelDetail.Parent = label.parent != null ? new SpecificationLabelDetail() { Id = label.parent.Value } : null;
             labelDetail.ChildrenIds= label.children;
        }

        /// <summary>
        /// Only top-level groups (parent null) are attached directly, and their descendants come in
        /// through LoadGroups' recursion. The requirements attached directly are this
        /// specification's requirements that have no group. For specification 3 with requirement A
        /// (group null) and B (group 9), A lands in Requirements and B appears only under group 9.
        /// Both lists are non-null afterwards.
        /// </summary>
        private void LoadGroupsAndRequirements(SpecificationDetail specificationDetail, List<int?> requirement_groupsIDs, List<Groups> groups, List<Requirements> requirements)
        {
            specificationDetail.RequirementGroups = new List<GroupDetail>();

            if (requirement_groupsIDs != null && requirement_groupsIDs.Count > 0)
            {
                foreach (var groupID in requirement_groupsIDs)
                {
                    // Group ids are looked up in the group list from LoadGroupDetails, which is
                    // fetched without a project id.
                    var requirementGroup = groups.FirstOrDefault(g => g.id == groupID);
                    GroupDetail groupView = new GroupDetail();
                    if (!requirementGroup.parent.HasValue)
                    {
                        LoadGroups(requirementGroup, groupView, groups, requirements);
                        specificationDetail.RequirementGroups.Add(groupView);
                    }
                }
            }

            specificationDetail.Requirements = new List<RequirementDetail>();
            foreach (var requirement in requirements.Where(r => r.specification == specificationDetail.ID && r.group == null))
            {
                if (requirement != null)
                {
                    RequirementDetail requirementView = new RequirementDetail();
                    LoadRequirements(requirement, requirementView, requirements);
                    specificationDetail.Requirements.Add(requirementView);
                }
            }
        }

        /// <summary>
        /// Copies a group and, recursively, its descendants. ChildGroups is null when the group
        /// lists no children, but an empty list when every listed child is missing. Requirements is
        /// set only when the group lists requirement ids. The recursion follows child links, so it
        /// relies on them never leading back to an ancestor.
        /// </summary>
        private void LoadGroups(Groups group, GroupDetail groupView, List<Groups> groups, List<Requirements> requirements)
        {
            groupView.ID = group.id;
            groupView.Name = group.name;
            groupView.parent = group.parent;
            groupView.Specification = group.specification;


            if (group.children != null && group.children.Count > 0)
            {
                groupView.ChildGroups = new List<GroupDetail>();

                foreach (var groupChildID in group.children)
                {

                    // Child ids with no match in groups are skipped.
                    var childGroup = groups.FirstOrDefault(g => g.id == groupChildID);
                    if (childGroup != null)
                    {
                        GroupDetail subGroupView = new GroupDetail();
                        LoadGroups(childGroup, subGroupView, groups, requirements);
                        groupView.ChildGroups.Add(subGroupView);
                    }
                }
            }
            else
            {
                groupView.ChildGroups = null;
            }

            if (group.requirements != null && group.requirements.Count > 0)
            {
                groupView.Requirements = new List<RequirementDetail>();
                foreach (var RequirementID in group.requirements)
                {
                    // Requirement ids missing from the given list are skipped. In ReloadProject
                    // that list holds only the reloaded project's requirements.
                    var requirement = requirements.FirstOrDefault(r => r.id == RequirementID);
                    if (requirement != null)
                    {
                        RequirementDetail requirementView = new RequirementDetail();
                        LoadRequirements(requirement, requirementView, requirements);
                        groupView.Requirements.Add(requirementView);
                    }
                }
            }
        }

        /// <summary>
        /// Name and Identifier both take the requirement's identifier. Valis is always a fresh
        /// list, empty when the requirement has none.
        /// </summary>
        private void LoadRequirements(Requirements requirement, RequirementDetail requirementView, List<Requirements> requirements)
        {
            requirementView.ID = requirement.id;
            requirementView.Name = requirement.identifier;
            requirementView.Title = requirement.title;
            requirementView.Identifier = requirement.identifier;
            requirementView.ProjectID = requirement.project;
            requirementView.SpecificationID = requirement.specification;
            requirementView.Group = requirement.group;
            requirementView.Valis = new List<Int32>();
            if (requirement.valis != null)
            {
                foreach (var vali in requirement.valis)
                {
                    requirementView.Valis.Add(vali);
                }
            }
        }

        /// <summary>
        /// Each fetched group replaces any cache entry under its id. Groups the service no longer
        /// returns keep their old entries.
        /// </summary>
        private List<Groups> LoadGroupDetails()
        {
            var groups = RalbedorServicesManager.GetGroups();
            foreach (var group in groups)
            {
                if (RalbedorCacheStore.Exists<Groups>(group.id.ToString()))
                {
                    RalbedorCacheStore.Remove<Groups>(group.id.ToString());
                }
                RalbedorCacheStore.Add<Groups>(group, group.id.ToString());
            }
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectGroupSpecificationsLoaded);
            }

            return groups;
        }

        private List<Requirements> LoadRequirementDetails()
        {
            try
            {
                return LoadRequirementDetails(null);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Requirements are cached one per id, replacing older entries. Ids absent from this fetch
        /// keep their previous entries.
        /// </summary>
        private List<Requirements> LoadRequirementDetails(int? projectID)
        {
            List<Requirements> requirements = GetSelectedProjectsDetails<Requirements>(projectID, RalbedorServicesManager.GetRequirements);
            foreach(var requirement in requirements)
            {
                if (RalbedorCacheStore.Exists<Requirements>(requirement.id.ToString()))
                {
                    RalbedorCacheStore.Remove<Requirements>(requirement.id.ToString());
                }
                RalbedorCacheStore.Add<Requirements>(requirement, requirement.id.ToString());
            }
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectJSONSpecificationsLoaded);
            }

            return requirements;
        }

        /// <summary>
        /// Labels and procedures are cached first. Then one ProcedureDetail per fetched procedure
        /// is built, with its runs and steps resolved from the lists passed in, and the details are
        /// stored by project in the ProcedureDetail list.
        /// </summary>
        private void LoadTestData(List<TestRuns> testRuns, List<TestSteps> testSteps, int? projectID, bool reloadProject)
        {
            LoadTestLabels(projectID, reloadProject);
            List<TestProcedures> procedures = LoadTestProedures(projectID, reloadProject);
            List<ProcedureDetail> procedureDetails = new List<ProcedureDetail>();
            foreach (TestProcedures procedure in procedures)
            {
                ProcedureDetail procedureDetail = new ProcedureDetail();
                LoadTestProcedureInDetail(procedureDetail, procedure);
                LoadTestRunsInDetail(procedureDetail, procedure, testRuns);
                LoadTestStepsInDetail(procedureDetail, procedure, testSteps);
                procedureDetails.Add(procedureDetail);
            }
            UpdateCacheStore(procedureDetail => procedureDetail.project, reloadProject, procedureDetails, projectID);
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectProceduresLabelLoaded);
            }
        }
        /// <summary>
        /// With reloadProject true, the cached list for T must already exist, or oldData is null
        /// and RemoveAll throws. For example, a cache of project 5 and project 7 rows, reloaded for
        /// 7, keeps the project 5 rows and appends the fresh project 7 rows. With false, the new
        /// rows are merged without removing any, unless no project id is given: a full load
        /// fetches every loaded project again, so it replaces the cached list.
        /// </summary>
        private List<T> UpdateCacheStore<T>(Func<T, int?> getProjectId, bool reloadProject, List<T> newData, int? projectID)
        {
            if (reloadProject)
            {
                List<T> oldData = RalbedorCacheStore.Get<List<T>>(typeof(T).ToString());
                oldData.RemoveAll(d => getProjectId(d) == projectID);
                oldData.AddRange(newData);
                RalbedorCacheStore.Remove<List<T>>(typeof(T).ToString());
                RalbedorCacheStore.Add<List<T>>(oldData, typeof(T).ToString());
                return oldData;
            }
            else
            {
                // With a project id, the cached list is kept and AddDataToCacheStore puts the
                // fresh rows in front of it.
                if (projectID == null && RalbedorCacheStore.Exists<List<T>>(typeof(T).ToString()))
                {
                    RalbedorCacheStore.Remove<List<T>>(typeof(T).ToString());
                }
                // The returned list is the one now stored: the fresh rows followed by the cached
                // ones, or the fresh rows alone after the removal above.
                return AddDataToCacheStore(newData);
            }
        }

        /// <summary>
        /// The whole image list is replaced on each call, and GetImages is called with null rather
        /// than once per loaded project.
        /// </summary>
        private void LoadFilesData()
        {
            List<ImageData> files = RalbedorServicesManager.GetImages(null);
            if (RalbedorCacheStore.Exists<List<ImageData>>(typeof(ImageData).ToString()))
            {
                RalbedorCacheStore.Remove<List<ImageData>>(typeof(ImageData).ToString());
            }
            RalbedorCacheStore.Add<List<ImageData>>(files, typeof(ImageData).ToString());
       }
        /// <summary>
        /// The project id goes straight to GetTestLabels, not through GetSelectedProjectsDetails.
        /// Labels are grouped by Project for reloads.
        /// </summary>
        private void LoadTestLabels(int? projectID, bool reloadProject)
        {
            var testLabels = RalbedorServicesManager.GetTestLabels(projectID);
            UpdateCacheStore(label => label.Project, reloadProject, testLabels, projectID);
        }

        /// <summary>
        /// Tags form one list that is replaced whole on each full load, not per project.
        /// </summary>
        private void LoadTags()
        {
            var tags = RalbedorServicesManager.GetTags();
            if (RalbedorCacheStore.Exists<List<Tags>>(typeof(Tags).ToString()))
            {
                RalbedorCacheStore.Remove<List<Tags>>(typeof(Tags).ToString());
            }
            RalbedorCacheStore.Add<List<Tags>>(tags, typeof(Tags).ToString());
        }

        /// <summary>
        /// Users are likewise one list that is replaced whole, not per project.
        /// </summary>
        private void LoadUsers()
        {
            var users = RalbedorServicesManager.GetUsers();
            if (RalbedorCacheStore.Exists<List<User>>(typeof(User).ToString()))
            {
                RalbedorCacheStore.Remove<List<User>>(typeof(User).ToString());
            }
            RalbedorCacheStore.Add<List<User>>(users, typeof(User).ToString());
        }

        /// <summary>
        /// Runs keep the order of the procedure's run ids, not the order of testRuns.
        /// </summary>
        private void LoadTestRunsInDetail(ProcedureDetail procedureDetail, TestProcedures procedure, List<TestRuns> testRuns)
        {
            procedureDetail.runs = new List<TestRuns>();
            // Run ids with no matching run are left out.
            List<int> runIds = procedure?.runs;
            if (runIds != null && runIds.Count > 0)
            {
                foreach (var id in runIds)
                {
                    TestRuns run = testRuns.FirstOrDefault(g => g.id == id);
                    if (run != null)
                        procedureDetail.runs.Add(run);
                }
            }
        }

        private void LoadTestProcedureInDetail(ProcedureDetail procedureDetail, TestProcedures procedure)
        {
            procedureDetail.id = procedure.id;
            procedureDetail.project = procedure.project;
            procedureDetail.creator = procedure.creator;
            procedureDetail.owner = procedure.owner;
            procedureDetail.labels = procedure.labels;
            procedureDetail.name = procedure.name;
            procedureDetail.description = procedure.description;
            procedureDetail.verification_method = procedure.verification_method;
            procedureDetail.attachments = procedure.attachments;
            procedureDetail.tags = procedure.tags;
            procedureDetail.created = procedure.created;
            procedureDetail.updated = procedure.updated;
            procedureDetail.contenttype = procedure.contenttype;
            procedureDetail.vpermission = procedure.vpermission;
            procedureDetail.units_under_test = procedure.units_under_test;
        }
        /// <summary>
        /// Orders a procedure's steps and numbers them as an outline. Top-level steps come first in
        /// position order. Nested steps are then placed in passes, each one only after its parent
        /// has a testIdentifier. As a result, steps lists every top-level step before any nested
        /// one, rather than in depth-first order.
        /// </summary>
        private void LoadTestStepsInDetail(ProcedureDetail procedureDetail, TestProcedures procedure, List<TestSteps> testSteps)
        {
            procedureDetail.steps = new List<TestSteps>();
            List<int> stepIds = procedure?.steps;
            if (stepIds != null && stepIds.Count > 0)
            {
                // An id with no matching step is left out.
                List<TestSteps> selectedSteps = stepIds.Select(id => testSteps.FirstOrDefault(g => g.id == id)).Where(step => step != null).ToList();
                // Top-level steps are numbered by their rank in position order at nestingLevel 0.
                // Step A at position 2 and step B at position 1 become B = "1" and A = "2".
                List<TestSteps> topStepsWithOutChildren = selectedSteps.Where(step => step.parent == null).OrderBy(step => step.position).ToList();
                // These are the steps that have a parent. Sorting them by id fixes the order in
                // which each pass visits them.
                List<TestSteps> topStepsWithChildren = selectedSteps.Where(step => step.parent != null).OrderBy(c => c.id).ToList();
                topStepsWithOutChildren.ForEach(step =>
                {
                    step.nestingLevel = 0;
                    step.testIdentifier = (topStepsWithOutChildren.FindIndex(s => s.id == step.id) + 1).ToString();
                    procedureDetail.steps.Add(step);
                });
                // insertedIDs holds the nested steps not yet placed, and each placement removes
                // its id. The Where below re-checks membership as it goes, so a child can be
                // placed in the same pass as its parent when the parent has the lower id.
                List<int> insertedIDs = topStepsWithChildren.Select(c => c.id).ToList();

                while (insertedIDs.Count > 0)
                {
                    int remainingCount = insertedIDs.Count;
                    foreach (var step in topStepsWithChildren.Where(c => insertedIDs.FindIndex(id => c.id == id) > -1))
                    {
                        // A parent is looked up among this procedure's steps only. A step whose
                        // parent lies outside them is never placed.
                        var parentStep = selectedSteps.FirstOrDefault(g => g.id == step.parent);
                        if (parentStep != null)
                        {
                            step.nestingLevel = parentStep.nestingLevel + 1;
                            if (parentStep.testIdentifier != null)
                            {
                                // Siblings are ranked by position among the nested steps that
                                // share this parent. Under parent "2", children at positions 0 and
                                // 1 become "2.1" and "2.2". A grandchild visited before its parent
                                // is numbered can wait for a later pass to become "2.2.1".
                                var stepsWithSameParent = topStepsWithChildren.Where(c => c.parent == step.parent).OrderBy(o => o.position).ToList();
                                step.testIdentifier = parentStep.testIdentifier + "." + (stepsWithSameParent.FindIndex(s => s.id == step.id) + 1).ToString();
                                insertedIDs.Remove(step.id);
                                procedureDetail.steps.Add(step);
                            }
                        }
                    }
                    // A pass that places nothing ends the loop. Steps still pending, whose parents
                    // never got a number, are left out of steps.
                    if (insertedIDs.Count == remainingCount)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Puts the fresh rows first: newData itself grows by the cached list and becomes the
        /// stored list, so the caller's list changes too. Cached runs [r1, r2] and fresh runs [r3]
        /// give [r3, r1, r2].
        /// </summary>
        private List<T> AddDataToCacheStore<T>(List<T> newData)
        {
            if (RalbedorCacheStore.Exists<List<T>>(typeof(T).ToString()))
            {
                var oldData = RalbedorCacheStore.Get<List<T>>(typeof(T).ToString());
                newData.AddRange(oldData);
                RalbedorCacheStore.Remove<List<T>>(typeof(T).ToString());
            }
            RalbedorCacheStore.Add<List<T>>(newData, typeof(T).ToString());
            return newData;
        }

        private List<TestProcedures> LoadTestProedures(int? projectID, bool reloadProject)
        {
            List<TestProcedures> procedures = GetSelectedProjectsDetails<TestProcedures>(projectID, RalbedorServicesManager.GetTestProcedures);
            // Only the fetched procedures are returned, not the merged cache list (the store may
            // append the cached rows to the list it is given), so LoadTestData builds and adds
            // the details of these procedures alone.
            UpdateCacheStore(procedure => procedure.project, reloadProject, procedures.ToList(), projectID);
            return procedures;
        }

        /// <summary>
        /// The merged list is returned, so the step lookups in LoadTestData cover every cached
        /// step, not only this fetch.
        /// </summary>
        private List<TestSteps> LoadTestSteps(int? projectID, bool reloadProject)
        {
            List<TestSteps> steps = GetSelectedProjectsDetails<TestSteps>(projectID, RalbedorServicesManager.GetTestProceduresSteps);
            steps = UpdateCacheStore(step => step.project, reloadProject, steps, projectID);
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectTestStepsLoaded);
            }
            return steps;
        }

        /// <summary>
        /// Same merge as LoadTestSteps. ProjectTestRunsLoaded is reported when reporting is on.
        /// </summary>
        private List<TestRuns> LoadTestRuns(int? projectID, bool reloadProject)
        {
            List<TestRuns> runs = GetSelectedProjectsDetails<TestRuns>(projectID, RalbedorServicesManager.GetTestProceduresRun);
            runs = UpdateCacheStore(run => run.project, reloadProject, runs, projectID);     
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectTestRunsLoaded);
            }
            return runs;
        }

        /// <summary>
        /// Labels are loaded before specifications, each through a wrapper that reports its status
        /// after the inner method. All of it runs on the calling thread.
        /// </summary>
        private void LoadSpecificationDetailsInBackGroundNew(List<Groups> groups, List<Requirements> requirements, int? projectID, bool reloadProject)
        {
            LoadSpecificationLabelDetailsInBackGround(projectID, reloadProject);
            LoadSpecificationDetailsInBackGround(groups, requirements, projectID, reloadProject);
        }

        private void LoadSpecificationDetailsInBackGround(List<Groups> groups, List<Requirements> requirements, int? projectID, bool reloadProject)
        {
            LoadSpecificationDetails(groups, requirements, projectID, reloadProject);
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectCollectionSpecificationsLoaded);
            }
        }
        private void LoadSpecificationLabelDetailsInBackGround(int? projectID, bool reloadProject)
        {
            LoadSpecificationLabelDetails(projectID, reloadProject);
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectSpecificationsLabelLoaded);
            };
        }
        /// <summary>
        /// Reports ProjectAnalysisDetailsLoaded once, after every analysis has been tried, even if
        /// some details failed.
        /// </summary>
        private void LoadAnalysisDetailsInBackGround(List<Analysis> analyses, List<Vali> valis)
        {
            LoadAnalysesDetails(analyses);
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectAnalysisDetailsLoaded);
            }
        }
        /// <summary>
        /// Each analysis is fetched and cached on its own, and a failure is logged before the loop
        /// moves to the next one. A fetch that throws leaves the old cache entry in place. A fetch
        /// returning null, or an id of 0 or less, removes the entry and adds nothing.
        /// </summary>
        private static void LoadAnalysesDetails(List<Analysis> analyses)
        {
            foreach (var analysis in analyses)
            {
                try
                {
                    var analysisDetail = RalbedorServicesManager.GetAnalysisDetail(analysis.id);
                    if (RalbedorCacheStore.Exists<AnalysisDetail>(analysis.id.ToString()))
                    {
                        RalbedorCacheStore.Remove<AnalysisDetail>(analysis.id.ToString());
                    }
                    if (analysisDetail != null && analysisDetail.id > 0)
                    {
                        RalbedorCacheStore.Add<AnalysisDetail>(analysisDetail, analysisDetail.id.ToString());
                    }
                }
                catch (Exception ex)
                {
                    LoggingManager.Log.Fatal(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Builds the ProjectWorkspace tree and caches each project by id. Progress is reported
        /// after the workspace fetch and again once the projects are cached.
        /// </summary>
        private void LoadProjectWorkSpaces()
        {
            List<Workspace> workSpaces = RalbedorServicesManager.GetWorkSpaces();
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectManagersLoaded);
            }
            List<Project> projects = RalbedorServicesManager.GetProjects();
            ProjectWorkspace projectWorkspace = new ProjectWorkspace();
            ObservableCollection<WorkSpaceDetailView> workspace = new ObservableCollection<WorkSpaceDetailView>();
            foreach (Workspace workSpace in workSpaces)
            {
                WorkSpaceDetailView workSpaceView = new WorkSpaceDetailView() { ID = workSpace.id, Name = workSpace.name, Projects = new ObservableCollection<DataViewModel>() };
                // A project appears under every workspace whose projects list contains its id, and
                // under none if no workspace lists it. Either way it is still cached by id below.
                foreach (Project project in projects.Where(p => workSpace.projects.Contains(p.id)).ToList())
                {
                    workSpaceView.Projects.Add(new DataViewModel() { ID = project.id, Name = project.name });
                }
                workspace.Add(workSpaceView);
            }
            projectWorkspace.WorkSpaces = workspace;
            // The workspace tree is a single entry stored without a key and replaced on every
            // call.
            if (RalbedorCacheStore.Exists<ProjectWorkspace>())
            {
                RalbedorCacheStore.Remove<ProjectWorkspace>();
            }
            RalbedorCacheStore.Add<ProjectWorkspace>(projectWorkspace);
            foreach (var project in projects)
            {
                if (RalbedorCacheStore.Exists<Vali>(project.id.ToString()))
                {
                    RalbedorCacheStore.Remove<Vali>(project.id.ToString());
                }
                if (RalbedorCacheStore.Exists<Project>(project.id.ToString()))
                {
                    RalbedorCacheStore.Remove<Project>(project.id.ToString());
                }
                RalbedorCacheStore.Add<Project>(project, project.id.ToString());
            }
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectsLoaded);
            }
        }

        private List<Analysis> LoadAnalysis()
        {
            return LoadAnalysis(null);
        }
        /// <summary>
        /// Groups the analyses by project into one ProjectAnalysis per project id, each replacing
        /// the entry under that id. Analyses a1 and a2 of project 5 and a3 of project 7 give entry
        /// 5 with two items and entry 7 with one. Analyses without a project are returned but not
        /// grouped, and projects absent from this fetch keep their old entry.
        /// </summary>
        private List<Analysis> LoadAnalysis(int? projectID)
        {
            List<Analysis> analyses = GetSelectedProjectsDetails<Analysis>(projectID, RalbedorServicesManager.GetAnalysis);
            
            foreach (int? projectid in analyses.Select(x => x.project).Distinct())
            {
                if (projectid != null)
                {
                    ProjectAnalysis projectAnalysis = new ProjectAnalysis();
                    projectAnalysis.ProjectID = projectid.Value;
                    foreach (Analysis analysis in analyses.Where(a => a.project == projectid))
                    {
                        projectAnalysis.Analysis.Add(new DataViewModel() { ID = analysis.id, Name = analysis.name });
                    }
                    if (RalbedorCacheStore.Exists<ProjectAnalysis>(projectid.ToString()))
                    {
                        RalbedorCacheStore.Remove<ProjectAnalysis>(projectid.ToString());
                    }
                    RalbedorCacheStore.Add<ProjectAnalysis>(projectAnalysis, projectid.ToString());
                }
            }
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectAnalysisLoaded);
            }
            return analyses;
        }

        private List<Vali> LoadValiDetails()
        {
            return LoadValiDetails(null);
        }
        /// <summary>
        /// Each vali is cached under its id, replacing an older entry. The list is returned so that
        /// components can resolve their vali ids.
        /// </summary>
        private List<Vali> LoadValiDetails(int? projectID)
        {
            List<Vali> valis = GetSelectedProjectsDetails<Vali>(projectID, RalbedorServicesManager.GetVali);
            foreach (var vali in valis)
            {
                if (RalbedorCacheStore.Exists<Vali>(vali.id.ToString()))
                {
                    RalbedorCacheStore.Remove<Vali>(vali.id.ToString());
                }
                RalbedorCacheStore.Add<Vali>(vali, vali.id.ToString());
            }
            return valis;
          
        }
        private List<TextVali> LoadTextValiDetails()
        {
            return LoadTextValiDetails(null);
        }
        /// <summary>
        /// Text valis are cached the same way, one per id, and returned for component resolution.
        /// </summary>
        private List<TextVali> LoadTextValiDetails(int? projectID)
        {
            List<TextVali> textvalis = GetSelectedProjectsDetails<TextVali>(projectID, RalbedorServicesManager.GetTextVali);
            foreach (var textvali in textvalis)
            {
                if (RalbedorCacheStore.Exists<TextVali>(textvali.id.ToString()))
                {
                    RalbedorCacheStore.Remove<TextVali>(textvali.id.ToString());
                }
                RalbedorCacheStore.Add<TextVali>(textvali, textvali.id.ToString());
            }
            return textvalis;
        }
        private List<Matrix> LoadMatrixDetails()
        {
            return LoadMatrixDetails(null);
        }

        /// <summary>
        /// With a project id, only that project is fetched and its list is returned. Without one,
        /// each loaded project is fetched in the order GetLoadedProjectsIds gives and the lists are
        /// concatenated. Loaded ids 5 and 7 yield func(5)'s rows, then func(7)'s, and no loaded
        /// project yields an empty list.
        /// </summary>
        private List<T> GetSelectedProjectsDetails<T>(int? projectID, Callback<T> func )
        {
            if (projectID != null)
                return func(projectID);
            List<T> details = new List<T>();
            RalbedorHelper.GetLoadedProjectsIds().ForEach(id =>
            {
                details.AddRange(func(id));
            });
            return details;
        }

        /// <summary>
        /// Linking matrices are neither cached nor returned, so a component matrix id that points
        /// at one finds no match. Each cached matrix reports the fixed progress value 40 when
        /// reporting is on.
        /// </summary>
        private List<Matrix> LoadMatrixDetails(int? projectID)
        {
            List<Matrix> matrices = GetSelectedProjectsDetails<Matrix>(projectID, RalbedorServicesManager.GetMatrix);

            foreach (var matrix in matrices)
            {
                if (!matrix.is_mode_linking_matrix)
                {
                    if (RalbedorCacheStore.Exists<Matrix>(matrix.id.ToString()))
                    {
                        RalbedorCacheStore.Remove<Matrix>(matrix.id.ToString());
                    }
                    RalbedorCacheStore.Add<Matrix>(matrix, matrix.id.ToString());
                    if (BackgroundLoading)
                    {
                        this.backgroundWorker.ReportProgress(40);
                    }
                }
            }
            return matrices.Where(x => !x.is_mode_linking_matrix).ToList();
        }

        /// <summary>
        /// Always covers every loaded project, since it takes no project id.
        /// </summary>
        private List<Components> GetSelectedProjectsComponentDetails()
        {
            List<Components> components = new List<Components>();
            RalbedorHelper.GetLoadedProjectsIds().ForEach(id =>
            {
                components.AddRange(RalbedorServicesManager.GetComponents(id));
            });
            return components;
        }

        /// <summary>
        /// Every component, child or not, gets its own entry in the cached list, and children are
        /// also nested under their parent's SubComponent. A child therefore appears both at the top
        /// level of the list and inside its parent.
        /// </summary>
        private void LoadComponentDetails(List<Vali> valis, List<TextVali> textvalis , List<Matrix> matrices)
        {
            List<Components> components = GetSelectedProjectsComponentDetails();
            List<ComponentDetail> componentsViewList = new List<ComponentDetail>();
            foreach (Components component in components)
            {
                ComponentDetail componentView = new ComponentDetail();
                LoadComponent(componentView, component, components, valis, textvalis, matrices);
                componentsViewList.Add(componentView);
            }
            UpdateCacheStore(componentView => componentView.ProjectID, false, componentsViewList, null);
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectComponentsLoaded);
            }
        }
        /// <summary>
        /// Same as LoadComponentDetails but for one project. reloadProject decides, through
        /// UpdateCacheStore, whether the project's cached components are replaced or added to.
        /// </summary>
        private void LoadComponentDetailsForProject(List<Vali> valis, List<TextVali> textvalis, List<Matrix> matrices, int ProjectID, bool reloadProject)
        {
            List<Components> components = RalbedorServicesManager.GetComponents(ProjectID);
            List<ComponentDetail> componentsViewList = new List<ComponentDetail>();
            foreach (Components component in components)
            {
                ComponentDetail componentView = new ComponentDetail();
                LoadComponent(componentView, component, components, valis, textvalis, matrices);
                componentsViewList.Add(componentView);
            }
            UpdateCacheStore(componentView => componentView.ProjectID, reloadProject, componentsViewList, ProjectID);     
            if (BackgroundLoading)
            {
                this.backgroundWorker.ReportProgress((int)CacheLoadStatus.ProjectComponentsLoaded);
            }

        }
        /// <summary>
        /// Valis and TextValis are set only when the component lists ids of either kind, and
        /// Matrices only when it lists matrices. Otherwise these keep whatever a new
        /// ComponentDetail holds.
        /// </summary>
        private void LoadComponent(ComponentDetail componentDetail, Components component, List<Components> components, List<Vali> valis, List<TextVali> textvalis, List<Matrix> matrices)
        {
            componentDetail.ID = component.id;
            componentDetail.ProjectID = component.project;
            componentDetail.Name = component.name;
            componentDetail.UniqueName = component.unique_name;
            componentDetail.Description = component.description;
            componentDetail.ParentId = component.parent;
            if ((component.valis != null && component.valis.Count > 0) || (component.textvalis != null && component.textvalis.Count > 0))
            {
                LoadValis(componentDetail, component.valis, component.textvalis, valis, textvalis);
            }
            if (component.matrices != null && component.matrices.Count > 0)
            {
                LoadMatrices(componentDetail, component.matrices, matrices);
            }
            if (component.children != null && component.children.Count > 0)
            {
                LoadSubComponent(componentDetail, component, components, valis, textvalis, matrices);
            }
        }

        private void LoadValis(ComponentDetail componentDetail, List<int?> valiIDs, List<int?> textvaliIDs, List<Vali> valis, List<TextVali> textvalis)
        {
            componentDetail.Valis = new List<DataViewModel>();
            if (valiIDs != null)
            {
                foreach (var valiID in valiIDs)
                {
                    var vali = valis.FirstOrDefault(v => v.id == valiID);

                    // Only valis whose parent_model is "component" are listed. Other ids are
                    // dropped even when a vali is found.
                    if (vali != null && vali.parent_model == "component")
                    {
                        DataViewModel valiDetail = new DataViewModel() { ID = vali.id, Name = vali.name };
                        componentDetail.Valis.Add(valiDetail);
                    }
                }
            }

            componentDetail.TextValis = new List<DataViewModel>();
            if (textvaliIDs != null)
            {
                foreach (var textvaliID in textvaliIDs)
                {
                    var textvali = textvalis.FirstOrDefault(t => t.id == textvaliID);
                    // Text valis with null text are left out.
                    if (textvali != null && textvali.text != null)
                    {
                        DataViewModel textvaliDetail = new DataViewModel() { ID = textvali.id, Name = textvali.name };
                        componentDetail.TextValis.Add(textvaliDetail);
                    }
                }
            }
        }
        private void LoadMatrices(ComponentDetail componentDetail, List<int?> matrixIDs, List<Matrix> matrices)
        {
            componentDetail.Matrices = new List<DataViewModel>();
            // matrixIDs is non-null here because LoadComponent calls this only for a non-empty
            // list. Ids with no match, including those of linking matrices, are dropped.
            foreach (var matrixID in matrixIDs)
            {
                var matrix = matrices.FirstOrDefault(m => m.id == matrixID);
                if (matrix != null)
                {
                    DataViewModel matrixDetail = new DataViewModel() { ID = matrix.id, Name = matrix.name };
                    componentDetail.Matrices.Add(matrixDetail);
                }
            }
        }
        /// <summary>
        /// Children are rebuilt recursively from the same component list, and child ids with no
        /// match are skipped. The recursion relies on child links never leading back to an
        /// ancestor.
        /// </summary>
        private void LoadSubComponent(ComponentDetail componentDetail, Components component, List<Components> components, List<Vali> valis, List<TextVali> textvalis, List<Matrix> matrices)
        {
            componentDetail.SubComponent = new List<ComponentDetail>();
            foreach (var subcomponentID in component.children)
            {
                var subcomponent = components.FirstOrDefault(c => c.id == subcomponentID);
                if (subcomponent != null)
                {
                    ComponentDetail subcomponentDetail = new ComponentDetail();
                    LoadComponent(subcomponentDetail, subcomponent, components, valis, textvalis, matrices);
                    componentDetail.SubComponent.Add(subcomponentDetail);
                }
            }
        }
    }
}
