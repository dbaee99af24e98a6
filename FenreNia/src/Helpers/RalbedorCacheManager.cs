/*
 * Keeps one application-wide cache of project data. A background loader fills it in stages, and
 * typed getters read from it. The static constructor gives the loader two handlers: progress
 * reports are cast into CacheLoadStatus, so the status climbs stage by stage, and completion sets
 * Completed or Failed and runs the callbacks queued by ReloadCache. Most getters compare the
 * status with the stage that fills their data and return an empty object or list until that stage
 * is reached, so callers see no data rather than partial data. Budget, chart, history,
 * timestamped-history and template getters instead fill the store on demand from the services
 * layer or repository.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using FenreNia.ViewModel;
using Ralbedor.Services;
using FenreNia.Helpers;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Project = Ralbedor.DataAccess.Domain.Project;
using Ralbedor.Common;

namespace FenreNia.Helpers
{
    public static class RalbedorCacheManager
    {

        /// <summary>
        /// The single loader, created in the static constructor; ReloadCache, IsBusy and
        /// KillProcess all forward to it.
        /// </summary>
        static RalbedorCacheLoader cacheLoader;
        /// <summary>
        /// Starts as Failed so that the first ReloadCache call begins a load; the order of the enum
        /// values matters because the getters compare the status with &lt; and &lt;=.
        /// </summary>
        public static CacheLoadStatus CacheLoadStatus { get; set; } = CacheLoadStatus.Failed;
        /// <summary>
        /// Handlers waiting for the next successful load; ReloadCache adds each one at most once,
        /// and the completion handler calls them in order and then empties the list.
        /// </summary>
        public static List<RunWorkerCompletedEventHandler> ReloadCompletionCallBack = new List<RunWorkerCompletedEventHandler>();
        /// <summary>
        /// Constructor
        /// </summary>
        static RalbedorCacheManager()
        {
            // The flag is raised before the loader is created and lowered again in the completion
            // handler, whether the load succeeds or not.
            RalbedorHelper.loadingProjects = true;
            cacheLoader = new RalbedorCacheLoader(
                    new ProgressChangedEventHandler(BackgroundWorker_ProgressChanged),
                    new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted)
                    , true
                );
        }

        /// <summary>
        /// This property specifies whether the cache has to forcibly get loaded even if successful the last time
        /// </summary>
        public static bool CacheLoadingForced { get; set; }

        /// <summary>
        /// This method initialize cache
        /// </summary>
        public static void ReloadCache(RunWorkerCompletedEventHandler callback)
        {
            // A load starts only from a resting state (Failed or Completed) or when forced. While
            // a load sits at Started or any intermediate stage, a call starts no second load and
            // only queues its callback, which fires when the running load completes.
            if (CacheLoadingForced || CacheLoadStatus == CacheLoadStatus.Failed || CacheLoadStatus == CacheLoadStatus.Completed)
            {
                CacheLoadStatus = CacheLoadStatus.Started;
                cacheLoader.LoadCache();
            }

            // Contains uses delegate equality, so the same method on the same target is queued
            // once; a null callback can still trigger a load above.
            if (callback != null && !ReloadCompletionCallBack.Contains(callback))
                ReloadCompletionCallBack.Add(callback);
        }

        public static bool IsBusy()
        {
            return cacheLoader.IsBusy();
        }

        public static void KillProcess()
        {
            cacheLoader.KillProcess();
        }

        public static ProjectWorkspace GetProjectWorkSpaces()
        {
            // Strict comparison: the workspace comes from the store only once the status is past
            // ProjectManagersLoaded, and at exactly that stage an empty workspace is returned.
            if (CacheLoadStatus <= CacheLoadStatus.ProjectManagersLoaded)
            {
                return new ProjectWorkspace();
            }
            return RalbedorCacheStore.Get<ProjectWorkspace>();
        }
        public static List<ComponentDetail> GetComponent()
        {
            // Uses <=, so the full list stays hidden while the status equals
            // ProjectComponentsLoaded and appears from the next stage on. List caches are keyed by
            // the full type name from typeof(...).ToString().
            if (CacheLoadStatus <= CacheLoadStatus.ProjectComponentsLoaded)
                return new List<ComponentDetail>();
            return RalbedorCacheStore.Get<List<ComponentDetail>>(typeof(ComponentDetail).ToString());
        }
        public static List<ComponentDetail> GetProjectComponent(int ProjectId)
        {
            // Uses <, so this filtered query already answers at ProjectComponentsLoaded, unlike
            // the parameterless overload; Where plus ToList builds a new list on every call.
            if (CacheLoadStatus < CacheLoadStatus.ProjectComponentsLoaded)
                return new List<ComponentDetail>();
            return RalbedorCacheStore.Get<List<ComponentDetail>>(typeof(ComponentDetail).ToString()).Where(c => c.ProjectID == ProjectId).ToList();
        }
        public static ComponentDetail GetComponent(int id)
        {
            // The null-conditional guards against a missing stored list; Find yields the type's
            // default value when no ID matches.
            return GetComponent()?.Find(c => c.ID == id);
        }
        public static List<SpecificationDetail> GetProjectSpecification(int? ProjectId)
        {
            // A project ID filters on ProjectId, and null returns every cached specification; both
            // branches pass the same stage check first.
            if (ProjectId != null)
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectCollectionSpecificationsLoaded)
                    return new List<SpecificationDetail>();
                return RalbedorCacheStore.Get<List<SpecificationDetail>>(typeof(SpecificationDetail).ToString()).Where(s => s.ProjectId == ProjectId).ToList();
            }
            else
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectCollectionSpecificationsLoaded)
                    return new List<SpecificationDetail>();
                return RalbedorCacheStore.Get<List<SpecificationDetail>>(typeof(SpecificationDetail).ToString()).ToList();
            }
        }

        public static List<SpecificationLabelDetail> GetSpecificationLabels(int? ProjectId)
        {
            if (ProjectId != null)
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectSpecificationsLabelLoaded)
                    return new List<SpecificationLabelDetail>();
                return RalbedorCacheStore.Get<List<SpecificationLabelDetail>>(typeof(SpecificationLabelDetail).ToString()).Where(s => s.ProjectId == ProjectId).ToList();
            }
            else
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectSpecificationsLabelLoaded)
                    return new List<SpecificationLabelDetail>();
                return RalbedorCacheStore.Get<List<SpecificationLabelDetail>>(typeof(SpecificationLabelDetail).ToString()).ToList();
            }
        }

        public static List<TestProcedureLabels> GetTestProcedureLabels(int? ProjectId)
        {
            if (ProjectId != null)
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectProceduresLabelLoaded)
                    return new List<TestProcedureLabels>();
                return RalbedorCacheStore.Get<List<TestProcedureLabels>>(typeof(TestProcedureLabels).ToString()).Where(s => s.Project == ProjectId).ToList();
            }
            else
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectProceduresLabelLoaded)
                    return new List<TestProcedureLabels>();
                return RalbedorCacheStore.Get<List<TestProcedureLabels>>(typeof(TestProcedureLabels).ToString()).ToList();
            }
        }
        


        public static ProcedureDetail GetTestprocedure(int nodeID)
        {
            // Searches all projects through the null overload, so before
            // ProjectProceduresLabelLoaded the list is empty and the result is the default value.
            return GetTestprocedures(null).Find(t => t.id == nodeID);
        }

        public static List<ProcedureDetail> GetTestprocedures(int? ProjectId)
        {
            if (ProjectId != null)
            {
                // Procedures are gated on ProjectProceduresLabelLoaded, the same stage
                // GetTestProcedureLabels checks.
                if (CacheLoadStatus < CacheLoadStatus.ProjectProceduresLabelLoaded)
                    return new List<ProcedureDetail>();
                return RalbedorCacheStore.Get<List<ProcedureDetail>>(typeof(ProcedureDetail).ToString()).Where(s => s.project == ProjectId).ToList();
            }
            else
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectProceduresLabelLoaded)
                    return new List<ProcedureDetail>();
                return RalbedorCacheStore.Get<List<ProcedureDetail>>(typeof(ProcedureDetail).ToString()).ToList();
            }
        }

        public static TestRuns GetTestRun(int nodeID)
        {
            return GetTestRuns(null).Find(t => t.id == nodeID);
        }

        public static List<TestRuns> GetTestRuns(int? ProjectId)
        {
            if (ProjectId != null)
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectTestRunsLoaded)
                    return new List<TestRuns>();
                return RalbedorCacheStore.Get<List<TestRuns>>(typeof(TestRuns).ToString()).Where(s => s.project == ProjectId).ToList();
            }
            else
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectTestRunsLoaded)
                    return new List<TestRuns>();
                return RalbedorCacheStore.Get<List<TestRuns>>(typeof(TestRuns).ToString()).ToList();
            }
        }

        public static TestSteps GetTestStep(int nodeID)
        {
            // Like GetTestRun, this returns the default value until ProjectTestStepsLoaded is
            // reached, because the null overload yields an empty list before then.
            return GetTestSteps(null).Find(t => t.id == nodeID);
        }

        public static List<TestSteps> GetTestSteps(int? ProjectId)
        {
            if (ProjectId != null)
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectTestStepsLoaded)
                    return new List<TestSteps>();
                return RalbedorCacheStore.Get<List<TestSteps>>(typeof(TestSteps).ToString()).Where(s => s.project == ProjectId).ToList();
            }
            else
            {
                if (CacheLoadStatus < CacheLoadStatus.ProjectTestStepsLoaded)
                    return new List<TestSteps>();
                return RalbedorCacheStore.Get<List<TestSteps>>(typeof(TestSteps).ToString()).ToList();
            }
        }


        /// <summary>
        /// No stage check here: the store is read whatever the load status.
        /// </summary>
        public static List<ImageData> GetFilesData(int? ProjectId)
        {
            if (ProjectId != null)
            {
                return RalbedorCacheStore.Get<List<ImageData>>(typeof(ImageData).ToString()).Where(s => s.project == ProjectId).ToList();
            }
            else
            {
                // The stored list comes back as Get returns it, without the ToList copy the
                // filtered branch makes.
                return RalbedorCacheStore.Get<List<ImageData>>(typeof(ImageData).ToString());
            }
        }

        public static ProjectAnalysis GetProjectAnalysis(int ProjectId)
        {
            // Each int overload in this class converts the ID to its string form, which is the
            // store key; for example, 7 becomes "7".
            return GetProjectAnalysis(ProjectId.ToString());
        }
        public static ProjectAnalysis GetProjectAnalysis(string ProjectId)
        {
            if (CacheLoadStatus < CacheLoadStatus.ProjectAnalysisLoaded)
                return new ProjectAnalysis();
            // Per-item entries are looked up by the ID string alone, with the type given as the
            // generic argument.
            return RalbedorCacheStore.Get<ProjectAnalysis>(ProjectId);
        }
        public static AnalysisDetail GetProjectAnalysisDetails(int analysisID)
        {
            return GetProjectAnalysisDetails(analysisID.ToString());
        }
        public static AnalysisDetail GetProjectAnalysisDetails(string analysisID)
        {
            if (CacheLoadStatus < CacheLoadStatus.ProjectAnalysisDetailsLoaded)
                return new AnalysisDetail();
            // Analysis details wait for ProjectAnalysisDetailsLoaded, a separate stage from the
            // one GetProjectAnalysis checks.
            return RalbedorCacheStore.Get<AnalysisDetail>(analysisID);
        }
        public static Vali GetVali(int valiID)
        {
            return GetVali(valiID.ToString());
        }
        public static Vali GetVali(string valiID)
        {
            if (CacheLoadStatus < CacheLoadStatus.ProjectAnalysisValiLoaded)
                return new Vali();
            return RalbedorCacheStore.Get<Vali>(valiID);
        }
        public static Matrix GetMatrix(int matrixID)
        {
            return GetMatrix(matrixID.ToString());
        }
        public static Matrix GetMatrix(string matrixID)
        {
            // Matrix entries, like TextVali, share the ProjectAnalysisValiLoaded gate used by
            // GetVali.
            if (CacheLoadStatus < CacheLoadStatus.ProjectAnalysisValiLoaded)
                return new Matrix();
            return RalbedorCacheStore.Get<Matrix>(matrixID);
        }
        public static Project GetProject(int projectID)
        {
            return GetProject(projectID.ToString());
        }
        public static Project GetProject(string projectID)
        {
            if (CacheLoadStatus < CacheLoadStatus.ProjectsLoaded)
                return new Project();
            return RalbedorCacheStore.Get<Project>(projectID);
        }

        public static Value GetBudget(int valiId)
        {
            return GetBudget(valiId.ToString());
        }

        public static Value GetBudget(string valiId)
        {
            // No stage check: the first request for a vali ID fetches from the services layer and
            // stores the result, and later requests are served from the store.
            if (RalbedorCacheStore.Exists<Value>(valiId))
            {
                return RalbedorCacheStore.Get<Value>(valiId);
            }
            else
            {
                // For valiId "42" the request path is /rest/valis/42/budget-json/.
                var setting = RalbedorServicesManager.GetBudget("/rest/valis/" + valiId + "/budget-json/");
                // Only a non-null result is cached, so a failed fetch is retried on the next call
                // while this call gets an empty Value.
                if (setting != null)
                {
                    RalbedorCacheStore.Add(setting, valiId);
                }
                return setting ?? new Value();
            }
        }

        public static SpecificationDetail GetSpecification(int specId)
        {
            // Returns the default value both when no spec matches and before the specification
            // stage, when the list is empty.
            return GetProjectSpecification(null)?.FirstOrDefault(s => s.ID == specId);
        }

        internal static Requirements GetRequirement(int requirementId)
        {
            return GetRequirement(requirementId.ToString());
        }
        public static Requirements GetRequirement(string requirementId)
        {
            // Requirements are gated on ProjectJSONSpecificationsLoaded.
            if (CacheLoadStatus < CacheLoadStatus.ProjectJSONSpecificationsLoaded)
                return new Requirements();
            return RalbedorCacheStore.Get<Requirements>(requirementId);
        }

        public static Groups GetRequirementGroup(int groupId)
        {
            // Groups have only an int overload; the ID is still turned into a string key.
            if (CacheLoadStatus < CacheLoadStatus.ProjectGroupSpecificationsLoaded)
                return new Groups();
            return RalbedorCacheStore.Get<Groups>(groupId.ToString());
        }
        public static BreakDownChart GetBreakDownChart(int valiId)
        {
            return GetBreakDownChart(valiId.ToString());
        }

        public static BreakDownChart GetBreakDownChart(string valiId)
        {
            // Same fetch-on-miss pattern as GetBudget; for valiId "42" this requests
            // /rest/vali/42/budget_chart/.
            if (RalbedorCacheStore.Exists<BreakDownChart>(valiId))
            {
                return RalbedorCacheStore.Get<BreakDownChart>(valiId);
            }
            else
            {
                var setting = RalbedorServicesManager.GetBreakDownChart("/rest/vali/" + valiId + "/budget_chart/");
                if (setting != null)
                {
                    RalbedorCacheStore.Add(setting, valiId);
                }
                return setting ?? new BreakDownChart();
            }
        }
        public static TextVali GetTextVali(int textvaliID)
        {
            return GetTextVali(textvaliID.ToString());
        }
        public static TextVali GetTextVali(string textvaliID)
        {
            if (CacheLoadStatus < CacheLoadStatus.ProjectAnalysisValiLoaded)
                return new TextVali();
            return RalbedorCacheStore.Get<TextVali>(textvaliID);
        }
        public static ValiHistory GetValiHistory(int valiId)
        {
            return GetValiHistory(valiId.ToString());
        }

        public static ValiHistory GetValiHistory(string valiId)
        {
            if (RalbedorCacheStore.Exists<ValiHistory>(valiId))
            {
                return RalbedorCacheStore.Get<ValiHistory>(valiId);
            }
            else
            {
                // The ID is appended without a trailing slash, giving /rest/valihistory/42 for
                // "42"; as above, only a non-null result is stored.
                var setting = RalbedorServicesManager.GetValiHistory("/rest/valihistory/" + valiId);
                if (setting != null)
                {
                    RalbedorCacheStore.Add(setting, valiId);
                }
                return setting ?? new ValiHistory();
            }
        }

        public static TimeStampedHistoryViewModel GetTimestampedHistory()
        {
            // Delegates with a null date, which becomes both the services argument and the cache
            // key.
            return GetTimestampedHistory(null);
        }

        public static TimeStampedHistoryViewModel GetTimestampedHistory(string timeStampedDate)
        {
            if (RalbedorCacheStore.Exists<TimeStampedHistoryViewModel>(timeStampedDate))
            {
                return RalbedorCacheStore.Get<TimeStampedHistoryViewModel>(timeStampedDate);
            }
            else
            {
                var history = new TimeStampedHistoryViewModel();
                var requirementHistory = RalbedorServicesManager.GetRequirementsHistory(timeStampedDate);
                // If either service returns null, the view model keeps its own list, and both
                // lists are then read through Count below.
                if (requirementHistory != null)
                {
                    history.RequirementList = requirementHistory;
                }
                var specificationHistory = RalbedorServicesManager.GetSpecificationsHistory(timeStampedDate);
                if (specificationHistory != null)
                {
                    history.SpecificationList = specificationHistory;
                }
                // An entry is stored only when at least one list has items, so an empty result is
                // fetched again on the next call.
                if (history.RequirementList.Count > 0 || history.SpecificationList.Count > 0)
                {
                    RalbedorCacheStore.Add(history, timeStampedDate);
                }
                return history;
            }
        }
        #region Cached data
        /// <summary>
        /// Progress changed callback
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The loader reports its stage number as ProgressPercentage, which is cast straight
            // into the enum, so the status follows the loader's stage order.
            CacheLoadStatus = (CacheLoadStatus)e.ProgressPercentage;
        }

        /// <summary>
        /// Cache completion work
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RalbedorHelper.loadingProjects = false;
            // After a cancelled or failed load, queued callbacks are neither called nor cleared, so
            // they stay queued and fire after the next successful load.
            if (e.Cancelled || e.Error != null)
            {
                CacheLoadStatus = CacheLoadStatus.Failed;
                return;
            }
            
            // Completed is set before the callbacks run, so handlers that call the getters find
            // every stage gate passed.
            CacheLoadStatus = CacheLoadStatus.Completed;

            //if any one is waiting for reload complete event , call all the completion handlers
            if (ReloadCompletionCallBack.Any())
            {
                foreach (var eventHandler in ReloadCompletionCallBack)
                {
                    // Each handler receives the loader's own sender and completion arguments.
                    eventHandler(sender, e);
                }

                // Clearing the list means each queued callback fires for one successful load only.
                ReloadCompletionCallBack.Clear();
            }
        }
        #endregion

        public static List<TemplatePreferences> GetCachedTemplatePreferences()
        {
            // Templates use the type-only store key and have no stage check.
            if (RalbedorCacheStore.Exists<List<TemplatePreferences>>())
            {
                return RalbedorCacheStore.Get<List<TemplatePreferences>>();
            }
            else
            {
                var auth = new AuthRepository();
                var templates = auth.GetTemplatePreferences();
                // A null or empty result is not cached and is returned as is, so callers may
                // receive null and a later call queries the repository again.
                if (templates?.Count > 0)
                {
                    RalbedorCacheStore.Add(templates);
                }
                return templates;
            }
        }

        internal static User GetUser(int id)
        {
            // No stage check; returns null when the user list is absent or holds no matching id.
            return RalbedorCacheStore.Get<List<User>>(typeof(User).ToString())?.Find(u=>u.id==id);
        }
        internal static Tags GetTag(int id)
        {
            return RalbedorCacheStore.Get<List<Tags>>(typeof(Tags).ToString())?.Find(u=>u.id==id);
        }
    }

}
