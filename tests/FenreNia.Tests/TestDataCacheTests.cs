using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FenreNia.Helpers;
using FenreNia.ViewModel;
using Ralbedor.Services;
using Ralbedor.DataAccess.Domain;
using Xunit;

namespace FenreNia.Tests
{
    /// <summary>
    /// How the cache loader expands a test procedure's run and step ids into the runs and steps
    /// that the tree, the inserts and the counts read.
    /// </summary>
    public class TestDataCacheTests
    {
        private static void Load(string name, ProcedureDetail detail, TestProcedures procedure, object items)
        {
            MethodInfo method = typeof(RalbedorCacheLoader).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
            method.Invoke(new RalbedorCacheLoader(null, null, false), new[] { detail, procedure, items });
        }

        [Fact]
        public void RunsAndStepsNotFoundAreLeftOut()
        {
            var procedure = new TestProcedures { id = 1, runs = new List<int> { 5, 99 }, steps = new List<int> { 10, 98, 11 } };
            var runs = new List<TestRuns> { new TestRuns { id = 5 } };
            var steps = new List<TestSteps> { new TestSteps { id = 10, position = 1 }, new TestSteps { id = 11, parent = 10, position = 1 } };
            var detail = new ProcedureDetail();

            Load("LoadTestRunsInDetail", detail, procedure, runs);
            Load("LoadTestStepsInDetail", detail, procedure, steps);

            Assert.Equal(new[] { 5 }, detail.runs.Select(r => r.id));
            Assert.Equal(new[] { "1", "1.1" }, detail.steps.Select(s => s.testIdentifier));
        }

        [Fact]
        public void AFullLoadReplacesTheCachedListThatAProjectLoadAddsTo()
        {
            MethodInfo update = typeof(RalbedorCacheLoader).GetMethod("UpdateCacheStore", BindingFlags.NonPublic | BindingFlags.Instance)
                .MakeGenericMethod(typeof(ComponentDetail));
            var loader = new RalbedorCacheLoader(null, null, false);
            System.Func<ComponentDetail, int?> project = c => c.ProjectID;
            System.Func<int, int?, object> load = (id, projectId) => update.Invoke(loader, new object[]
                { project, false, new List<ComponentDetail> { new ComponentDetail { ID = id, ProjectID = 5 } }, projectId });
            string key = typeof(ComponentDetail).ToString();
            if (RalbedorCacheStore.Exists<List<ComponentDetail>>(key))
                RalbedorCacheStore.Remove<List<ComponentDetail>>(key);

            load(1, null);
            load(2, 5);
            Assert.Equal(new[] { 2, 1 }, RalbedorCacheStore.Get<List<ComponentDetail>>(key).Select(c => c.ID));
            // The same projects loaded in full again.
            load(1, null);
            Assert.Equal(new[] { 1 }, RalbedorCacheStore.Get<List<ComponentDetail>>(key).Select(c => c.ID));
        }
    }
}
