public sealed partial class ScriptParser
{
    public sealed partial class ScriptSection
    {
        public void Parse(string line)
        {
            throw new System.NotImplementedException();
        }
    }

    public sealed partial class ScriptParameter
    {
        public void Parse(string line)
        {
            throw new System.NotImplementedException();
        }
    }
}
