using System;
using System.Collections.Generic;
using System.Linq;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace PELDEBEX.Library.SIP.Tests
{
    /// <summary>
    /// Runs a class's tests in the order of their names: SIPManager is a singleton, so the jobs
    /// are tried one after another on the same instance.
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }
}
