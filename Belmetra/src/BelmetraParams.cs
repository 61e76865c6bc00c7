namespace belmetra_base
{
    using System;

    /// <summary>
    /// The client's command line: "--command=NAME" and "--search=TEXT". Other arguments are
    /// ignored.
    /// </summary>
    public class BelmetraParams
    {
        public string Command { get; private set; }
        public string SearchText { get; private set; }

        public BelmetraParams(string[] args)
        {
            // A null array is taken as no arguments.
            foreach (string arg in args ?? Array.Empty<string>())
            {
                // Prefixes match in any case, but the value keeps its case. When an option
                // repeats, the last one wins. An empty value gives "", not null.
                if (arg.StartsWith("--command=", StringComparison.OrdinalIgnoreCase))
                {
                    this.Command = arg.Substring("--command=".Length);
                }
                else if (arg.StartsWith("--search=", StringComparison.OrdinalIgnoreCase))
                {
                    this.SearchText = arg.Substring("--search=".Length);
                }
            }
        }

        public override string ToString()
        {
            return "command=" + this.Command + " search=" + this.SearchText;
        }
    }
}
