/*
 * Lists kinds of avocado damage, numbered implicitly from Wind at 1 to Disease at 6.
 */
namespace ZENVIRIX.MAUIMobile.Models
{
    public enum AvocadoDamageType
    {
        Wind = 1,
        Sunburn,
        Bruising,
        Hail,
        InsectScarring,
        Disease
    }
}
