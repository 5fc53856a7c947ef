/*
 * Table names; ITableMcc.GetTable returns one of these values.
 */
namespace SdkHelper
{
    public enum eTable
    {
        user,
        userauthorize,
        holiday,
        timezone,
        transaction,
        firstcard,
        multicard,
        inoutfun,
        templatev10
    }
}
