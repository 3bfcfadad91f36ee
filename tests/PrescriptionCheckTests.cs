/*
 * Runs EngineHttpInterface end to end against EngineStandIn, with each call wrapped in
 * StandIn.Answering so that the dialog it opens is closed or has a button clicked. Each test
 * checks which dialog class opened and how the returned answer was rewritten. The legacy request
 * has no base element, so its answer comes in the older isSuccess layout and it opens
 * ResultInfoForm. The outpatient and inpatient requests open ResultInfoShowForm through postXml
 * and MultipleForm through postMultipleXml. Some tests also read the library's log file to see the
 * URLs the dialogs built.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using lornetec.HisInfoPostNet2;
using Xunit;

public class PrescriptionCheckTests
{
    /// <summary>
    /// This is the user-returned info that Modify adds in the newer, snake_case layout. The legacy
    /// layout uses drugName instead.
    /// </summary>
    private const string ModifyInfo = "<drug_name>用户返回修改</drug_name>";

    [Fact]
    public void LegacyCheckShowsWarningAndReturnsEngineAnswer()
    {
        EngineHttpInterface engine = new EngineHttpInterface();
        Form opened;
        string answer = StandIn.Answering(dialog => dialog.Close(),
            () => engine.postXml(StandIn.EngineUrl, StandIn.Request("legacy.xml"), "utf-8", false), out opened);

        Assert.IsType<ResultInfoForm>(opened);
        // Closing the legacy dialog returns the engine's answer exactly as it was sent.
        Assert.Equal("<root><isSuccess>1</isSuccess><btnStatus>2</btnStatus><message><infos><info><messageId>1</messageId>"
            + "<drugName>阿司匹林肠溶片</drugName><message>阿司匹林肠溶片与华法林钠片合用，出血风险增加</message>"
            + "<advice>合用时监测凝血指标</advice><severity>4</severity></info></infos></message></root>", answer);

        // The next prescription on the same instance, with a lower-case number and an upper-case
        // declaration, gets its own answer and keeps its values' case in the dialog's URL.
        answer = StandIn.Answering(dialog => dialog.Close(), () => engine.postXml(StandIn.EngineUrl,
            StandIn.Request("legacy.xml").Replace("R0001", "r0001").Replace("utf-8", "UTF-8").Replace("Y100", "Y002"), "utf-8", false), out opened);
        Assert.Contains("<drugName>维生素C片</drugName>", answer);
        Assert.StartsWith("resultUrl:" + StandIn.EngineUrl.Replace("engine", "returnInfo_v2.jsp?presNo=r0001&"), StandIn.LastLogged("resultUrl:"));
    }

    [Fact]
    public void WarningPageModifyAndIgnoreRewriteButtonStatus()
    {
        EngineHttpInterface engine = new EngineHttpInterface();
        Form opened;
        string modified = StandIn.Answering(dialog => StandIn.Click(dialog, "ModifyRecipe"),
            () => engine.postXml(StandIn.EngineUrl, StandIn.Request("outpatient.xml"), "utf-8", false, 1, StandIn.HlyyAddr), out opened);
        Assert.IsType<ResultInfoShowForm>(opened);
        Assert.Contains("<btnStatus>1</btnStatus>", modified);
        // Modify sets btnStatus to 1 and adds an info whose info_id is dll and whose
        // recipe_item_id is empty.
        Assert.Contains("<info><info_id>dll</info_id><recipe_item_id></recipe_item_id>", modified);

        string ignored = StandIn.Answering(dialog => StandIn.Click(dialog, "IgnoreRecipe"),
            () => engine.postXml(StandIn.EngineUrl, StandIn.Request("outpatient.xml"), "utf-8", false, 1, StandIn.HlyyAddr, 3000), out opened);
        // Ignore sets btnStatus to 2 and adds no user-returned info.
        Assert.Contains("<btnStatus>2</btnStatus>", ignored);
        Assert.DoesNotContain(ModifyInfo, ignored);
    }

    [Fact]
    public void InterventionDialogListsWarningsAndModifyRewritesAnswer()
    {
        EngineHttpInterface engine = new EngineHttpInterface();
        Form opened;
        string answer = StandIn.Answering(dialog => StandIn.Click(dialog, "ModifyRecipe"),
            () => engine.postMultipleXml(StandIn.EngineUrl, StandIn.Request("outpatient.xml"), "utf-8", false, 1, StandIn.HlyyAddr), out opened);

        // The outpatient answer leaves Ignore enabled, while the inpatient answer below leaves it
        // disabled.
        Assert.True(((MultipleForm)opened).IgnoreRecipe.Enabled);
        Assert.Contains("<btnStatus>1</btnStatus>", answer);
        Assert.Contains(ModifyInfo, answer);
        Assert.Contains("<drug_name>注射用头孢曲松钠</drug_name>", answer);

        // The next patient on the same instance gets a dialog of its own.
        answer = StandIn.Answering(dialog => StandIn.Click(dialog, "ModifyRecipe"),
            () => engine.postMultipleXml(StandIn.EngineUrl, StandIn.Request("inpatient.xml"), "utf-8", false, 1, StandIn.HlyyAddr), out opened);
        Assert.False(((MultipleForm)opened).IgnoreRecipe.Enabled);
        // The inpatient patient id comes back from the base element that EngineStandIn echoes.
        // This shows the second call got its own dialog and result, not the first one's.
        Assert.Contains("<patient_id>P0003</patient_id>", answer);
    }

    [Fact]
    public void ModifyClosesAddedWrappersInsideTheAnswer()
    {
        StandIn.FinalizeOldBrowsers();
        string answer = "<root><btnStatus>2</btnStatus><base><source>门诊</source></base></root>";
        // All three dialog classes are built from an answer that has btnStatus and base but no
        // message element.
        Form[] dialogs = { new ResultInfoForm(answer), new ResultInfoShowForm(answer), new MultipleForm("", "", "", "", "", answer) };
        foreach (Form dialog in dialogs)
        {
            // ModifyRecipe_Click is private, so it is invoked by reflection with a null sender and
            // null arguments.
            dialog.GetType().GetMethod("ModifyRecipe_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { null, null });
            XmlDocument modified = new XmlDocument();
            // MultipleForm keeps its result in resultXmlStr, and the other two forms keep it in
            // resultXml.
            modified.LoadXml((string)dialog.GetType().GetField(dialog is MultipleForm ? "resultXmlStr" : "resultXml").GetValue(dialog));
            // Exactly one info under root/message/infos, with base still present, shows that the
            // added wrappers were closed inside root and not appended after it.
            Assert.Equal(1, modified.SelectNodes("/root/message/infos/info").Count);
            Assert.Equal("门诊", modified.SelectSingleNode("/root/base/source").InnerText);
        }
    }

    [Fact]
    public void SeverityEightDisablesIgnoreAndAddsNoInfo()
    {
        bool ignoreEnabled = true;
        Form opened;
        string answer = StandIn.Answering(dialog => { ignoreEnabled = ((ResultInfoShowForm)dialog).IgnoreRecipe.Enabled; StandIn.Click(dialog, "ModifyRecipe"); },
            () => new EngineHttpInterface().postXml(StandIn.EngineUrl, StandIn.Request("inpatient.xml"), "utf-8", false, 1, StandIn.HlyyAddr), out opened);
        // With the inpatient answer, Ignore is disabled, and Modify sets btnStatus to 1 without
        // adding the user-returned info.
        Assert.False(ignoreEnabled);
        Assert.Contains("<btnStatus>1</btnStatus>", answer);
        Assert.DoesNotContain(ModifyInfo, answer);
        // The library's last logged popup URL carries preType=2 followed by a t parameter.
        Assert.Contains("&preType=2&t=", StandIn.LastLogged("弹框URL:"));

        // Because Ignore is disabled here, the action also closes the dialog itself. The answer
        // still comes back with btnStatus 1 and no added info.
        answer = StandIn.Answering(dialog => { ignoreEnabled = ((MultipleForm)dialog).IgnoreRecipe.Enabled; StandIn.Click(dialog, "IgnoreRecipe"); dialog.Close(); },
            () => new EngineHttpInterface().postMultipleXml(StandIn.EngineUrl, StandIn.Request("inpatient.xml"), "utf-8", false, 1, StandIn.HlyyAddr), out opened);
        Assert.False(ignoreEnabled);
        Assert.Contains("<btnStatus>1</btnStatus>", answer);
        Assert.DoesNotContain(ModifyInfo, answer);
    }

    [Fact]
    public void LegacyModifyFromPageAddsUserReturnedInfo()
    {
        MethodInfo modify = typeof(ResultInfoForm).GetMethod("ModifyRecipe_Click", BindingFlags.NonPublic | BindingFlags.Instance);
        Form opened;
        // The legacy Modify handler is invoked directly by reflection rather than through a
        // button.
        string answer = StandIn.Answering(dialog => modify.Invoke(dialog, new object[] { null, null }),
            () => new EngineHttpInterface().postXml(StandIn.EngineUrl, StandIn.Request("legacy.xml"), "utf-8", false), out opened);

        // In the legacy layout, Modify puts btnStatus 1 after a line break and inserts an info
        // that starts with drug_no dll and uses the camelCase drugName.
        Assert.Contains("\n<btnStatus>1</btnStatus>", answer);
        Assert.Contains("<infos><info>\n<drug_no>dll</drug_no>", answer);
        Assert.Contains("<drugName>用户返回修改</drugName>", answer);
    }

    [Fact]
    public void SilenceOrNoWarningReturnsAnswerWithoutDialog()
    {
        EngineHttpInterface engine = new EngineHttpInterface();
        Form opened;
        // With the flag set to true, no dialog opens and the engine's answer comes back untouched,
        // still with its empty btnStatus.
        string silent = StandIn.Answering(dialog => dialog.Close(),
            () => engine.postMultipleXml(StandIn.EngineUrl, StandIn.Request("inpatient.xml"), "utf-8", true, 1, StandIn.HlyyAddr), out opened);
        Assert.Null(opened);
        Assert.StartsWith("<root><btnStatus/><base>", silent);

        string unruled = StandIn.Answering(dialog => dialog.Close(),
            () => engine.postXml(StandIn.EngineUrl, StandIn.Request("legacy.xml").Replace("Y001", "Y101"), "utf-8", false), out opened);
        Assert.Null(opened);
        Assert.Equal("<root><isSuccess>1</isSuccess><btnStatus>2</btnStatus><message><infos></infos></message></root>", unruled);
    }

    [Fact]
    public void UnreachableEngineThrowsSendFailure()
    {
        // FreePort releases the port it found, so nothing is listening there when the post
        // connects.
        string engineUrl = "http://127.0.0.1:" + StandIn.FreePort() + "/hlyy/engine";
        Exception error = Assert.Throws<Exception>(() => new EngineHttpInterface().postXml(engineUrl, StandIn.Request("legacy.xml"), "utf-8", false));
        // The send failure is thrown as a plain Exception whose message names the engine URL and
        // then the cause.
        Assert.StartsWith("向合理用药系统发送XML数据失败，host=" + engineUrl + " 原因：", error.Message);
    }
}
