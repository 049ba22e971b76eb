// Stand-in for the program's hidden string table. The real table keeps its strings (provider
// names, endpoints and prompt pieces) hidden from a reader on purpose; they are not decoded or
// guessed here. Each method returns its own name, so the OpenAI-compatible and local-Gemma request
// paths that build on these strings cannot reach a real server.
namespace App.Strings;

public static class StringTable
{
    public static string Text82() => nameof(Text82);
    public static string Text135() => nameof(Text135);
    public static string Text136() => nameof(Text136);
    public static string Text140() => nameof(Text140);
    public static string Text141() => nameof(Text141);
    public static string Text142() => nameof(Text142);
    public static string Text143() => nameof(Text143);
    public static string Text148() => nameof(Text148);
    public static string Text149() => nameof(Text149);
    public static string Text162() => nameof(Text162);
    public static string Text163() => nameof(Text163);
    public static string Text164() => nameof(Text164);
    public static string Text169() => nameof(Text169);
    public static string Text170() => nameof(Text170);
    public static string Text174() => nameof(Text174);
    public static string Text178() => nameof(Text178);
}
