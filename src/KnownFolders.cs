using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

static class KnownFolders
{
    static readonly Guid Downloads=new Guid("374DE290-123F-4565-9164-39C4925E467B");
    static readonly Guid Documents=new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    const string Key=@"Software\OneStop\SyncFolders";
    [DllImport("shell32.dll",CharSet=CharSet.Unicode)]
    static extern int SHSetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)]Guid id,uint flags,IntPtr token,string path);
    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)]Guid id,uint flags,IntPtr token,out IntPtr path);
    static string Get(Guid id){IntPtr p;Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(id,0,IntPtr.Zero,out p));try{return Marshal.PtrToStringUni(p);}finally{Marshal.FreeCoTaskMem(p);}}
    public static void Create(string root)
    {
        // Refuse to work on a missing root or one that is a link, so the standard folders and any
        // redirect never land outside the real sync folder.
        if(!Directory.Exists(root)||(File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new Exception("The original sync folder is missing or is a link. Restore it before resuming sync.");
        foreach(var name in new[]{"Downloads","Documents","Spreadsheets","Photos","Music","Video"})
        {
            var p=Path.Combine(root,name);
            // An existing file or link with a standard folder's name is an error rather than
            // something to replace; only real folders are reused.
            if(File.Exists(p))throw new Exception(name+" is a file. Rename it before creating standard sync folders.");
            if(Directory.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new Exception(name+" must be a real folder, not a link.");
            Directory.CreateDirectory(p);
        }
    }
    public static void ApplySelected(string root)
    {
        Create(root);
        using(var key=Registry.CurrentUser.CreateSubKey(Key))
        {
            Apply(key,"Downloads",Downloads,root);
            Apply(key,"Documents",Documents,root);
        }
    }
    static void Apply(RegistryKey key,string name,Guid id,string root)
    {
        // Only folders the user opted into ("Offer" value 1) are changed, and the flag is reset to
        // 0 once handled so the offer is not repeated.
        if(Convert.ToInt32(key.GetValue("Offer"+name,0))!=1)return;
        var target=Path.Combine(root,name);
        var current=Get(id);
        var original=Convert.ToString(key.GetValue(name+"Original",""));
        // Already pointing at the sync folder: nothing to move, and the saved original stays as it
        // is.
        if(string.Equals(current,target,StringComparison.OrdinalIgnoreCase)){key.SetValue("Offer"+name,0);return;}
        var profile=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        // A folder that was redirected somewhere other than the profile default, with no saved
        // original, was not moved by this code, so it is left alone.
        if(!string.Equals(current,Path.Combine(profile,name),StringComparison.OrdinalIgnoreCase)&&original.Length==0)throw new Exception(name+" is already redirected (possibly by OneDrive or your administrator). Change it manually in Windows folder Properties > Location.");
        // The original is saved only the first time; a later run must not overwrite it with a
        // sync-folder path, or Restore could not return it.
        if(original.Length==0)key.SetValue(name+"Original",current);
        Marshal.ThrowExceptionForHR(SHSetKnownFolderPath(id,0,IntPtr.Zero,target));
        key.SetValue(name+"Target",target);key.SetValue("Offer"+name,0);
    }
    public static void Restore()
    {
        using(var key=Registry.CurrentUser.OpenSubKey(Key,true))
        {
            if(key==null)return;
            RestoreOne(key,"Downloads",Downloads);
            RestoreOne(key,"Documents",Documents);
        }
    }
    static void RestoreOne(RegistryKey key,string name,Guid id)
    {
        var original=Convert.ToString(key.GetValue(name+"Original",""));
        var target=Convert.ToString(key.GetValue(name+"Target",""));
        // Without both saved paths there is nothing known to restore.
        if(original.Length==0||target.Length==0)return;
        var current=Get(id);
        // Move back only if the folder still points where this code put it; if the user or another
        // tool changed it since, only the records are dropped.
        if(string.Equals(current,target,StringComparison.OrdinalIgnoreCase))
        {
            // Recreate the old location first so the restored known folder does not point at a
            // missing directory.
            Directory.CreateDirectory(original);
            Marshal.ThrowExceptionForHR(SHSetKnownFolderPath(id,0,IntPtr.Zero,original));
        }
        key.DeleteValue(name+"Original",false);key.DeleteValue(name+"Target",false);key.DeleteValue("Offer"+name,false);
    }
}
