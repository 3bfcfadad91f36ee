/*
 * Tests ResultInfoForm2 on its own, without the engine, by building it from a canned answer. Show
 * opens the form modally inside StandIn.Answering, whose timer passes the visible dialog to the
 * test's action, and then returns the form's resultXml once it closes. The tests check how Modify
 * and Escape rewrite that XML. One checks that Modify on a severity 8 answer disables Ignore and
 * inserts a user-returned info. The other checks that Escape on a severity 4 answer only sets
 * btnStatus to 2.
 */
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using lornetec.HisInfoPostNet2;
using Xunit;

public class DuplicateWarningTests
{
    private static string Show(string answer, System.Action<ResultInfoForm2> respond)
    {
        Form opened;
        return StandIn.Answering(dialog => respond((ResultInfoForm2)dialog), () =>
        {
            ResultInfoForm2 form = new ResultInfoForm2(answer);
            form.setUrl("http://localhost:1/hlyy/returnInfo_v2.jsp");
            form.ShowDialog();
            return form.resultXml;
        }, out opened);
    }

    [Fact]
    public void ModifyOnBlockingWarningReportsUserReturned()
    {
        // The flag starts true so that the assertion fails if the action never ran.
        bool ignoreEnabled = true;
        string result = Show("<root><btnStatus><![CDATA[]]></btnStatus><message><infos><info><severity>8</severity></info></infos></message></root>",
            dialog => { ignoreEnabled = dialog.IgnoreRecipe.Enabled; StandIn.Click(dialog, "ModifyRecipe"); });

        Assert.False(ignoreEnabled);
        Assert.StartsWith("<root>\n<btnStatus>1</btnStatus><message><infos><info>\n<drug_no>dll</drug_no>", result);
        Assert.Contains("<drugName>用户返回修改</drugName>", result);

        // With no message or infos in the answer, the ones added around the info close inside root.
        result = Show("<root><btnStatus><![CDATA[]]></btnStatus><severity>8</severity></root>", dialog => StandIn.Click(dialog, "ModifyRecipe"));
        // Parsing the result shows that the message and infos wrappers Modify added are
        // well-formed and nested under root, even though the answer had neither.
        XmlDocument modified = new XmlDocument();
        modified.LoadXml(result);
        Assert.Equal("用户返回修改", modified.SelectSingleNode("/root/message/infos/info/drugName").InnerText);
    }

    [Fact]
    public void EscapeClosesAsIgnore()
    {
        // OnKeyDown is protected, so it is reached by reflection to press Escape without a real
        // key event.
        MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
        string result = Show("<root><btnStatus><![CDATA[]]></btnStatus><message><infos><info><severity>4</severity></info></infos></message></root>",
            dialog => keyDown.Invoke(dialog, new object[] { new KeyEventArgs(Keys.Escape) }));

        // Escape only replaces the empty CDATA btnStatus with 2 and keeps the info as it came. No
        // user-returned info is added.
        Assert.Equal("<root>\n<btnStatus>2</btnStatus><message><infos><info><severity>4</severity></info></infos></message></root>", result);
    }
}
