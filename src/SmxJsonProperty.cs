namespace SchiesssportManagerW
{
    /// <summary>
    /// One member of a JSON object. NameRaw is the quoted name as written in the source text.
    /// </summary>
    internal sealed class SmxJsonProperty
    {
        internal string Name;
        internal string NameRaw;
        internal SmxJsonNode Value;
    }
}
