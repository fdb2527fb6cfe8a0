using System.Configuration;
using System.IO;
using System.Xml;
using BraroRo.Data;
using Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DBConfigurationTests
{
    private const string Section = "<section name=\"{0}\" type=\"System.Configuration.AppSettingsSection, System.Configuration, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a\" />";

    // Writes the exe configuration that DBConfiguration reads; the sections hold only what a test sets.
    internal static string WriteConfig(string appSettings, string file, string exchange, string share)
    {
        string path = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections>" +
            string.Format(Section, "file") + string.Format(Section, "exchange") + string.Format(Section, "share") +
            "</configSections><appSettings>" + appSettings + "</appSettings><file>" + file + "</file><exchange>" +
            exchange + "</exchange><share>" + share + "</share></configuration>");
        return path;
    }

    private static string Saved(string path, string section, string key)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(path);
        XmlElement el = (XmlElement)doc.SelectSingleNode("/configuration/" + section + "/add[@key='" + key + "']");
        return el == null ? null : el.GetAttribute("value");
    }

    [Fact]
    public void ReloadNormalisesTheSectionsAndWritesTheDefaultsBack()
    {
        string path = WriteConfig("<add key=\"maxthreadcount\" value=\"500\" /><add key=\"checkinterval\" value=\"250\" />",
            "<add key=\"connectionstring\" value=\"Data Source=db;Initial Catalog=pam;\" /><add key=\"dbtype\" value=\"sybase\" />" +
            "<add key=\"dbschema\" value=\"dbo\" /><add key=\"dbuser\" value=\"pam\" /><add key=\"dbpassword\" value=\"" + Crypter.encrypt("s3cret") + "\" />",
            "<add key=\"connectionstring\" value=\"Data Source=ora\" /><add key=\"dbtype\" value=\"oracle\" /><add key=\"dbschema\" value=\"PAM\" />" +
            "<add key=\"maxdocsperround\" value=\"0\" />",
            "");

        DBConfiguration config = new DBConfiguration();

        Assert.Equal(50, config.MaxThreadCount);
        Assert.Equal(250, config.CheckInterval);
        Assert.Equal(4, config.MaxThreadPerPlugin);
        Assert.Equal(new[] { DatabaseType.MSSQL, DatabaseType.ORACLE, DatabaseType.MSSQL }, config.dbType);
        Assert.Equal("[dbo]", config.schema[0]);
        Assert.Equal("PAM", config.schema[1]);
        Assert.Equal("Data Source=db;Initial Catalog=pam;User id=pam;Password=s3cret;", config.connString[0]);
        Assert.Equal("Data Source=ora", config.connString[1]);
        Assert.Equal("", config.connString[2]);
        Assert.Equal(1000, config.MaxDocPerRound[1]);
        Assert.Equal("SP_PAM_FSPPGETPLUGINS", config.GetPlugins(0));
        Assert.Equal("EXCHANGEPAM.SP_EXPAM_SELDOCSFORPPPLUGIN", config.GetDocuments(1));

        Assert.Equal("50", Saved(path, "appSettings", "maxthreadcount"));
        Assert.Equal("4", Saved(path, "appSettings", "maxthreadperplugin"));
        Assert.Equal("", Saved(path, "file", "dbtype"));
        Assert.Equal("1000", Saved(path, "exchange", "maxdocsperround"));
        Assert.Equal("SP_PAM_FSPPGETPLUGINS", Saved(path, "share", "dbgetplugins"));
        Assert.Equal("", Saved(path, "share", "connectionstring"));
        Assert.Equal("s3cret", Crypter.decrypt(Saved(path, "file", "dbpassword")));
    }
}
