public sealed partial class ScriptParser
{
    // the fields of a "section:" or "parameter:" line: comma-separated, each %XX-escaped
    private static string[] Fields(string line, int count)
    {
        string[] fields = new string[count];
        // Fields are split on commas before unescaping, so a comma inside a field has to be
        // escaped.
        string[] parts = line.Split(',');
        ScriptParser decoder = new ScriptParser();
        for (int index = 0; index < count; index++)
        {
            // Missing fields become empty and extra parts are dropped: "a,b" with count 5 gives a,
            // b and three empty strings.
            fields[index] = index < parts.Length ? parts[index].Trim() : string.Empty;
            // Trimming runs before decoding, so an escaped space at a field's edge is kept.
            fields[index] = decoder.DecodeEscapes(ref fields[index]);
        }
        return fields;
    }

    public sealed partial class ScriptSection
    {
        // name,parent,kind,body,suffix
        public void Parse(string line)
        {
            string[] fields = Fields(line, 5);
            Name = fields[0];
            ParentName = fields[1];
            Kind = fields[2];
            Body = fields[3];
            Suffix = fields[4];
        }
    }

    public sealed partial class ScriptParameter
    {
        // tag,type,scope,key,source,destination,value,extra
        public void Parse(string line)
        {
            string[] fields = Fields(line, 8);
            Tag = fields[0];
            Type = fields[1];
            Scope = fields[2];
            Key = fields[3];
            Source = fields[4];
            Destination = fields[5];
            Value = fields[6];
            Extra = fields[7];
        }
    }
}
