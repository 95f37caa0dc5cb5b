// Stand-in for the host's code editor control: what its function browser reports about the
// functions and methods of the text.
namespace torneTec.PyIDECommonInternalLib3
{
    /// <summary>
    /// Kind of a function browser entry.
    /// </summary>
    public enum FunctionBrowserInformationType
    {
        /// <summary>
        /// A top-level def.
        /// </summary>
        PiFunctionBrowserInformationTypeFunction = 1,

        /// <summary>
        /// A def inside a class.
        /// </summary>
        PiFunctionBrowserInformationTypeMethod = 2
    }

    /// <summary>
    /// One function or method of the text.
    /// </summary>
    public interface IPiFunctionBrowserInformation
    {
        /// <summary>
        /// 1-based row of the def line.
        /// </summary>
        int LineNumber { get; }

        /// <summary>
        /// Name of the function.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The class of a method; empty for a function.
        /// </summary>
        string Namespace { get; }

        /// <summary>
        /// Function or method.
        /// </summary>
        FunctionBrowserInformationType Type { get; }
    }

    /// <summary>
    /// The entries of the function browser.
    /// </summary>
    public interface IPiFunctionBrowserInformations
    {
        /// <summary>
        /// Number of entries.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// The entry at a 0-based index.
        /// </summary>
        IPiFunctionBrowserInformation Item(int index);
    }
}
