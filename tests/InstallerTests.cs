/*
 * Tests how FSConfigUtility writes the EXE.xml and add-on.xml launch files. Each test gets its own
 * folder under the temp path: xUnit builds a new instance for every test, so the constructor makes
 * the folder and Dispose deletes it with everything in it. The tests write the starting EXE.xml,
 * call the utility, and then read the file back with XmlDocument to check the addon entries, or
 * check the ControlledError message when the utility refuses.
 */
using System.IO;
using System.Linq;
using System.Xml;
using ModuleInstaller;
using Xunit;

// The installer's jobs, through FSConfigUtility as MainWindow calls it.
public class InstallerTests : System.IDisposable
{
    const string Module = @"C:\FsNavMap\fsnavmapmodule.exe";
    /// <summary>
    /// A valid launch document with one foreign addon, used to show that the module's entry is
    /// added after it and that the foreign entry survives.
    /// </summary>
    const string OtherAddon = "<?xml version=\"1.0\" encoding=\"Windows-1252\"?><SimBase.Document Type=\"Launch\" version=\"1,0\">"
        + "<Launch.Addon><Name>Other</Name><Path>other.exe</Path></Launch.Addon></SimBase.Document>";

    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly FSConfigUtility utility = new FSConfigUtility();
    string exeXml => Path.Combine(folder, "EXE.xml");

    public InstallerTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    static XmlElement Root(string file)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(file);
        return doc.DocumentElement;
    }

    /// <summary>
    /// Addon names in document order, so the assertions also check that the module's entry is
    /// appended at the end.
    /// </summary>
    string[] AddonNames() => Root(exeXml).SelectNodes("Launch.Addon/Name").Cast<XmlNode>().Select(n => n.InnerText).ToArray();

    [Fact]
    public void ActivateWithoutExeXmlWritesALaunchDocument()
    {
        // No EXE.xml exists yet, so the whole document must be created.
        utility.ActivateAutoStartFromScratch(exeXml, Module);

        XmlElement root = Root(exeXml);
        Assert.Equal("Launch", root.GetAttribute("Type"));
        XmlNodeList addons = root.SelectNodes("Launch.Addon");
        Assert.Equal(1, addons.Count);
        Assert.Equal("fs navigation map plugin for FSX", addons[0]["Name"].InnerText);
        Assert.Equal("False", addons[0]["Disabled"].InnerText);
        Assert.Equal(Module, addons[0]["Path"].InnerText);
        // With no command line given, no CommandLine element may be written at all.
        Assert.Null(addons[0]["CommandLine"]);
    }

    [Fact]
    public void ActivateKeepsOtherAddonsAndRefusesASecondTimeOrAnotherFormat()
    {
        File.WriteAllText(exeXml, OtherAddon);
        utility.ActivateAutoStart(exeXml, Module, null);
        Assert.Equal(new[] { "Other", "fs navigation map plugin for FSX" }, AddonNames());

        // A second activation must fail without adding another entry, which the count of 2 below
        // confirms.
        ControlledError again = Assert.Throws<ControlledError>(() => utility.ActivateAutoStart(exeXml, Module, null));
        Assert.Equal("fs navigation map plugin is already configured!", again.Message);
        Assert.Equal(2, AddonNames().Length);

        // The root is Launch rather than SimBase.Document, so the format is refused and the file
        // must remain byte for byte as written.
        const string otherFormat = "<Launch><Launch.Addon><Name>Other</Name></Launch.Addon></Launch>";
        File.WriteAllText(exeXml, otherFormat);
        ControlledError format = Assert.Throws<ControlledError>(() => utility.ActivateAutoStart(exeXml, Module, null));
        Assert.Equal("File doesn't have expected format!", format.Message);
        Assert.Equal(otherFormat, File.ReadAllText(exeXml));
    }

    [Fact]
    public void DeactivateRemovesOnlyTheModuleAndRefusesASecondTime()
    {
        File.WriteAllText(exeXml, OtherAddon);
        utility.ActivateAutoStart(exeXml, Module, null);

        utility.DeactivateAutoStart(exeXml);
        Assert.Equal(new[] { "Other" }, AddonNames());

        ControlledError again = Assert.Throws<ControlledError>(() => utility.DeactivateAutoStart(exeXml));
        Assert.Equal("fs navigation map plugin is not configured!", again.Message);
    }

    [Fact]
    public void Prepar3Dv4AddonFileLaunchesTheModule()
    {
        string addOnXml = Path.Combine(folder, "add-on.xml");
        // add-on.xml is created from nothing; the test checks its root type and the component's
        // category and path.
        utility.createPrepar3Dv4AddonFile(addOnXml, Module);

        XmlElement root = Root(addOnXml);
        Assert.Equal("AddOnXml", root.GetAttribute("Type"));
        Assert.Equal("EXE", root.SelectSingleNode("AddOn.Component/Category").InnerText);
        Assert.Equal(Module, root.SelectSingleNode("AddOn.Component/Path").InnerText);
    }
}
