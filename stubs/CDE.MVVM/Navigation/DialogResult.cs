// Stand-in for the maker's MVVM framework: the result of a dialog. The names of a confirming answer stand for one value, Negative is a dialog's cancel.
namespace CDE.MVVM.Navigation
{
    public enum DialogResult
    {
        None,
        OkOrYes,
        OK = OkOrYes,
        Ok = OkOrYes,
        Yes = OkOrYes,
        Affirmative = OkOrYes,
        Positive = OkOrYes,
        Submit = OkOrYes,
        No,
        Cancel,
        Negative = Cancel,
        Back,
        Failed
    }
}
