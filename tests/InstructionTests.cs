/*
 * Checks that the engine interface opens instruction windows titled with the address built from
 * the base address and the drug id, plus the zone id when one is given, and that an empty drug id
 * throws. Test parallelization is turned off for the whole assembly, so only one test at a time
 * opens dialogs and scans Application.OpenForms.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using lornetec.HisInfoPostNet2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InstructionTests
{
    [Fact]
    public void OpensInstructionWindowTitledWithItsUrl()
    {
        StandIn.FinalizeOldBrowsers();
        EngineHttpInterface engine = new EngineHttpInterface();
        engine.openInstructionById("http://localhost:1/hlyy", "D01");
        engine.openInstructionByIdzoneId("http://localhost:1/hlyy", "D02", "Z9");
        Form[] windows = Application.OpenForms.OfType<InstructionForm>().ToArray();
        string[] titles = windows.Select(f => f.Text).ToArray();
        // The windows are closed before the assertions, so a failing assertion does not leave them
        // in OpenForms for later tests.
        foreach (Form window in windows) window.Close();

        Assert.Equal(new[] {
            "说明书：http://localhost:1/hlyy/zlcx/data_detail.action?webHisId=D01",
            "说明书：http://localhost:1/hlyy/zlcx/data_detail.action?webHisId=D02&hospitalCode=Z9" }, titles);
        // Assert.Throws matches the exact type, so this checks that a plain Exception is thrown,
        // not a subclass.
        Exception error = Assert.Throws<Exception>(() => engine.openInstructionById("http://localhost:1/hlyy", ""));
        Assert.Equal("hisDrugId can not be null!", error.Message);
    }
}
