using DevExpress.XtraEditors;

namespace Quest.Tuning.Common
{
    /// <summary>
    /// The base of the library's forms.
    /// </summary>
    public class BaseXtraForm : XtraForm
    {
    }
}
