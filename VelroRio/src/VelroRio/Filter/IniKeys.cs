namespace VelroRio.Filter
{
    /// <summary>
    /// Names of a package config: the INI sections and keys of an old-engine package, which the
    /// XML package config holds as attributes; ToString() is the name.
    /// </summary>
    internal class _IniPackage
    {
        public enum Section { Main }
        public enum Key { Package, ProductCount, Product, Project, Delta }
        public enum Value { True, False, Always, New, Addition, Disable }
    }

    /// <summary>
    /// Names of the main config.
    /// </summary>
    internal class _IniMain
    {
        public enum Section { UpdateInfoPath }
        public enum Key { OldPackageCount, OldPackage }
    }
}
