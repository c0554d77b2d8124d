namespace Jalridex.Mddso.SourceCode; public static class Program { public static void Main() {} }
