/*
 * Declares an empty internal class in this namespace; it has no members.
 */
namespace ALDARIO.Combivis.Base.Communication
{
    internal class NamespaceDoc { }
}
