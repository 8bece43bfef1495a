// Stand-in of System.DirectoryServices.ActiveDirectory, compiled into the plug-in off Windows:
// no Active Directory domain can be asked here, so a Domain names the domain it was asked for.
namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain
    }

    public class DirectoryContext
    {
        internal readonly string Name;

        public DirectoryContext(DirectoryContextType contextType, string name)
        {
            Name = name;
        }
    }

    public class Domain
    {
        readonly string Name;

        Domain(string name)
        {
            Name = name;
        }

        public static Domain GetDomain(DirectoryContext context)
        {
            return new Domain(context.Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
