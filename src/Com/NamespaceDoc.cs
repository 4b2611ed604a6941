/*
 * Declares an empty internal class in this namespace; it has no members.
 */
namespace Aldario.Com
{
    internal class NamespaceDoc { }
}
