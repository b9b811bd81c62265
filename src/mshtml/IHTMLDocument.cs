using System.Runtime.InteropServices;

namespace mshtml
{
    //
    // 摘要:
    //     Exposes the methods and properties of an HTML document.
    [ComImport]
    [TypeIdentifier]
    [Guid("626FC520-A41E-11CF-A731-00A0C9082637")]
    public interface IHTMLDocument
    {
        //
        // 摘要:
        //     Gets an interface pointer to the Microsoft JScript language script object defined
        //     for the current page or frameset.
        //
        // 返回结果:
        //     If successful, returns an IDispatch interface pointer to the script object defined
        //     for the current page or NULL if the retrieval fails.
        [DispId(1001)]
        object Script { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }
}
