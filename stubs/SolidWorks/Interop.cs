// Stand-in for SolidWorks' interop assemblies: only the members the add-in calls, under their real
// names and signatures, so the add-in compiles unchanged against either.
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
        int AddMenuItem4(int DocumentType, int Cookie, string MenuItem, int Position, string MenuCallback, string MenuEnableMethod, string HintString, string BitmapFilePath);
        bool RemoveMenu(int DocType, string MenuItemString, string CallbackFcnAndModule);
        object ActiveDoc { get; }
        int SendMsgToUser2(string Message, int Icon, int Buttons);
    }

    public interface IModelDoc2
    {
        string GetPathName();
        string GetCustomInfoValue(string Configuration, string FieldName);
    }
}
