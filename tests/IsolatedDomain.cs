using System;
using System.IO;
using Xunit;

/// <summary>
/// Runs a test in an application domain of its own, whose configuration file holds the test's appSettings
/// from the start: Mono reads appSettings once a domain, and after System.Web has started (013) it reads the
/// configuration of the process's entry program, here the test host's. The domain uses the tests' SQL Server
/// stand-in; Data names further values handed to it.
/// </summary>
public static class IsolatedDomain
{
    public static void Run(string appSettings, CrossAppDomainDelegate test, params string[] data)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory, config = Path.Combine(folder, "isolated.config");
        File.WriteAllText(config, "<configuration><appSettings>" + appSettings + "</appSettings></configuration>");
        AppDomain domain = AppDomain.CreateDomain("isolated", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = config });
        domain.SetData("connectionstring", SqlServerFixture.ConnectionString);
        domain.SetData("appsettings", appSettings);
        for (int i = 0; i < data.Length; i += 2)
            domain.SetData(data[i], data[i + 1]);
        domain.SetData("test", test);
        try
        {
            domain.DoCallBack(RunTest);
            string failure = (string)domain.GetData("failure");
            Assert.True(failure == null, failure);
        }
        finally { AppDomain.Unload(domain); }
    }

    /// <summary>In the test's domain: xunit's failures cannot cross domains, their text can.</summary>
    private static void RunTest()
    {
        try { ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("test"))(); }
        catch (Exception e) { AppDomain.CurrentDomain.SetData("failure", e.ToString()); }
    }

    public static string Data(string name)
    {
        return (string)AppDomain.CurrentDomain.GetData(name);
    }
}
