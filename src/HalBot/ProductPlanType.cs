/*
 * Enumerates product plan types with explicit values zero through two.
 */
namespace HalBot
{
    public enum ProductPlanType
    {
        Devops = 0,
        WebAdmin = 1,
        Plastic = 2
    }
}
