/*
 * Holds the product module enum, whose only value is ConnectionManager.
 */
namespace Quest.Tuning.Common
{
    public class TBaseCommon
    {
        public enum ProductModule
        {
            ConnectionManager = 0
        }
    }
}
