using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using lornetec.HisInfoPostNet2;
using Xunit;

public class PrescriptionCheckTests
{
    private const string ModifyInfo = "<drug_name>用户返回修改</drug_name>";

    [Fact]
    public void LegacyCheckShowsWarningAndReturnsEngineAnswer()
    {
        Form opened;
        string answer = StandIn.Answering(dialog => dialog.Close(),
            () => new EngineHttpInterface().postXml(StandIn.EngineUrl, StandIn.Request("legacy.xml"), "utf-8", false), out opened);

        Assert.IsType<ResultInfoForm>(opened);
        Assert.Equal("<root><isSuccess>1</isSuccess><btnStatus>2</btnStatus><message><infos><info><messageId>1</messageId>"
            + "<drugName>阿司匹林肠溶片</drugName><message>阿司匹林肠溶片与华法林钠片合用，出血风险增加</message>"
            + "<advice>合用时监测凝血指标</advice><severity>4</severity></info></infos></message></root>", answer);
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
        Assert.Contains("<info><info_id>dll</info_id><recipe_item_id></recipe_item_id>", modified);

        string ignored = StandIn.Answering(dialog => StandIn.Click(dialog, "IgnoreRecipe"),
            () => new EngineHttpInterface().postXml(StandIn.EngineUrl, StandIn.Request("outpatient.xml"), "utf-8", false, 1, StandIn.HlyyAddr, 3000), out opened);
        Assert.Contains("<btnStatus>2</btnStatus>", ignored);
        Assert.DoesNotContain(ModifyInfo, ignored);
    }

    [Fact]
    public void InterventionDialogListsWarningsAndModifyRewritesAnswer()
    {
        Form opened;
        string answer = StandIn.Answering(dialog => StandIn.Click(dialog, "ModifyRecipe"),
            () => new EngineHttpInterface().postMultipleXml(StandIn.EngineUrl, StandIn.Request("outpatient.xml"), "utf-8", false, 1, StandIn.HlyyAddr), out opened);

        Assert.True(((MultipleForm)opened).IgnoreRecipe.Enabled);
        Assert.Contains("<btnStatus>1</btnStatus>", answer);
        Assert.Contains(ModifyInfo, answer);
        Assert.Contains("<drug_name>注射用头孢曲松钠</drug_name>", answer);
    }

    [Fact]
    public void SeverityEightDisablesIgnoreAndAddsNoInfo()
    {
        bool ignoreEnabled = true;
        Form opened;
        string answer = StandIn.Answering(dialog => { ignoreEnabled = ((ResultInfoShowForm)dialog).IgnoreRecipe.Enabled; StandIn.Click(dialog, "ModifyRecipe"); },
            () => new EngineHttpInterface().postXml(StandIn.EngineUrl, StandIn.Request("inpatient.xml"), "utf-8", false, 1, StandIn.HlyyAddr), out opened);
        Assert.False(ignoreEnabled);
        Assert.Contains("<btnStatus>1</btnStatus>", answer);
        Assert.DoesNotContain(ModifyInfo, answer);
        string log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "hisInfopost.log"));
        Assert.Contains("&preType=2&t=", log.Substring(log.LastIndexOf("弹框URL:")));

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
        string answer = StandIn.Answering(dialog => modify.Invoke(dialog, new object[] { null, null }),
            () => new EngineHttpInterface().postXml(StandIn.EngineUrl, StandIn.Request("legacy.xml"), "utf-8", false), out opened);

        Assert.Contains("\n<btnStatus>1</btnStatus>", answer);
        Assert.Contains("<infos><info>\n<drug_no>dll</drug_no>", answer);
        Assert.Contains("<drugName>用户返回修改</drugName>", answer);
    }

    [Fact]
    public void SilenceOrNoWarningReturnsAnswerWithoutDialog()
    {
        EngineHttpInterface engine = new EngineHttpInterface();
        Form opened;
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
        string engineUrl = "http://127.0.0.1:" + StandIn.FreePort() + "/hlyy/engine";
        Exception error = Assert.Throws<Exception>(() => new EngineHttpInterface().postXml(engineUrl, StandIn.Request("legacy.xml"), "utf-8", false));
        Assert.StartsWith("向合理用药系统发送XML数据失败，host=" + engineUrl + " 原因：", error.Message);
    }
}
