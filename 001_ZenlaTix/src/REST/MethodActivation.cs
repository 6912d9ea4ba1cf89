/*
 * Chooses insert, update or both as the case in which a method is activated.
 */
namespace ZenlaTix.REST
{
    public enum MethodActivation
    {
        Insert,
        Update,
        Both
    }
}
