namespace Keysight.BenchVue.Common.Locator
{
    using System.Reflection;
    public class AssemblyInfo
    {
        public string NameWithExtension;
        public string NameWithoutExtension;
        public string PathName;
        public string Path;
        public AssemblyName AssemblyName;
        public string BenchVueVersion;

        public override string ToString()
        {
            return this.PathName;
        }
    }
}
