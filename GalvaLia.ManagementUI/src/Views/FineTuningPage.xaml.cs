using Microsoft.UI.Xaml.Controls;

namespace GalvaLia.ManagementUI.Views;

public sealed partial class FineTuningPage : Page
{
    // One worked example per role, shown exactly as a model writer packages personal
    // data. They are literals, not views of a store, so they cannot drift from the
    // store's own schema check or from what a tuning tool is handed.
    private const string DeepExample =
        """{"prompt": "<the fixed GalvaLia instructions and an event window, in the model's chat format>", "completion": "{\"verdict\":\"<malicious|suspicious|benign>\",\"mitre_technique\":\"<Tnnnn or none>\",\"confidence\":<0 to 1>,\"storyline\":\"<the explanation, naming the policy section it follows>\"}", "source": "<document>, section <n>"}""";

    private const string TriageExample =
        """{"prompt": "<the fixed triage instructions and an incident card>", "completion": "{\"summary\":\"<one sentence, in your terms>\",\"assessment\":\"<the first read>\"}", "source": "<document>, section <n>"}""";

    public FineTuningPage()
    {
        InitializeComponent();

        // As text, not inline Runs: a JSON object's braces constrain x:Uid-driven
        // translation of its segments, and these are formats, never prose.
        DeepLine.Text = DeepExample;
        TriageLine.Text = TriageExample;
    }
}
