namespace Administration.Data.Utility
{
    // A text in each language: language name -> text
    public class TranslatedProperty : Dictionary<string, string>
    {
    }
}
