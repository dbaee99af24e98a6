namespace Ralbedor.DataAccess.Domain
{
    /// <summary>
    /// Stages of the cache load. The loader reports the stages as progress 10 to 140, which is cast
    /// to this type, so each stage carries the number of its progress report.
    /// </summary>
    public enum CacheLoadStatus
    {
        NotStarted = 0,
        Failed = 1,
        Started = 2,
        ProjectManagersLoaded = 10,
        DefaultProjectsLoading = 20,
        ProjectsLoaded = 20,
        ProjectAnalysisValiLoaded = 30,
        ProjectComponentsLoaded = 50,
        ProjectAnalysisLoaded = 60,
        ProjectAnalysisDetailsLoaded = 70,
        Analysis = 70,
        ProjectGroupSpecificationsLoaded = 80,
        ProjectJSONSpecificationsLoaded = 90,
        ProjectSpecificationsLabelLoaded = 100,
        ProjectCollectionSpecificationsLoaded = 110,
        ProjectTestRunsLoaded = 120,
        ProjectTestStepsLoaded = 130,
        ProjectProceduresLabelLoaded = 140,
        RequirementSpecificationLoaded = 140,
        OnGoing = 145,
        Completed = 150
    }
}
