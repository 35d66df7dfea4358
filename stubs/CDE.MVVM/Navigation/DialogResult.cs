// Stand-in for the maker's MVVM framework: the result of a dialog. The names of a confirming answer stand for one value.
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
        Negative = No,
        Cancel,
        Back,
        Failed
    }
}
