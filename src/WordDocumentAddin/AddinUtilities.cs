/*
 * Sets up the loading environment once per integrating application and then builds document
 * objects by reflection. Init or InitForClient records the manifest folder and may create an
 * activation context for the manifest file in it. Each then hooks AssemblyResolve, attaches a
 * registry hook object and loads the runtime DLL from that folder or its parent. NewDocument
 * expects that setup: it loads the document assembly from the recorded folder, inside the
 * activated context when isolated, and calls the assembly's static CreateFactory. The hook
 * instance and its type are static and shared by all instances in the AppDomain, while
 * DeInitForClient disposes the hook, unhooks AssemblyResolve and clears the per-instance state.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using SpeechMagic.InterActive.Internal;

namespace WordDocumentAddin
{


    /// <summary>
    /// NewDocument wraps Activate in a using block, so the returned object is disposed as soon as
    /// the factory call ends; the resolve handler probes Path for dependencies.
    /// </summary>
    public interface IActivationContext
    {
        IDisposable Activate();
        string Path { get; }
        string Manifest { get; }
    }

    /// <summary>
    /// The Guid fixes the interface identity for COM clients, and in a dual interface the member
    /// order defines the vtable that early-bound callers use, so new members belong at the end.
    /// </summary>
    [ComVisible(true)]
    [Guid("052D627C-99B3-48b7-89BE-1826145CCBBD")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAddinUtilities
    {
        void Init(String manifestPath, bool bIsolated, String sLogConfig);
        Object NewDocument(Object doc, Object metadata, bool bIsolated);
        void InitForClient(String manifestPath);
        void DeInitForClient();
    };

    /// <summary>
    /// With ClassInterfaceType.None, COM clients see only IAddinUtilities; the
    /// StandardOleMarshalObject base makes cross-apartment calls go through standard OLE marshaling
    /// instead of the free-threaded marshaler.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class AddinUtilities : StandardOleMarshalObject, IAddinUtilities
    {
        /// <summary>
        /// Created only on an isolated init and only while null; neither deinit nor a later init
        /// replaces it.
        /// </summary>
        IActivationContext m_SmActCtx;
        /// <summary>
        /// An empty string means no integrating application is recorded yet, and that turns off the
        /// path mismatch check in both init methods.
        /// </summary>
        string m_manifestPath = "";
        bool m_bIsolated = false;
        /// <summary>
        /// Both init methods set m_bInit, but only InitForClient sets m_bInitForClient, which
        /// changes how a repeated Init reacts.
        /// </summary>
        bool m_bInit = false;
        bool m_bInitForClient = false;

        /// <summary>
        /// Name of the assembly file, resolved against the manifest folder, and the full name of
        /// the type whose static CreateFactory builds the document.
        /// </summary>
        private String m_sWordDocAssembly = "SmIaWordDocument.dll";
        private String m_sWordDocClass = "SpeechMagic.InterActive.Editor.Internal.Word.WordDocument";

        /// <summary>
        /// File name joined to the manifest folder to form the manifest path for the activation
        /// context.
        /// </summary>
        private String m_manifestFile = "WordAddinClient.manifest";
        private String m_cppRuntime = "msvcr110.dll";

        /// <summary>
        /// Static, so the hook is shared across instances; a non-null instance makes
        /// InstallRegistryHook skip, and DeInitForClient clears only the instance, not the type.
        /// </summary>
        static Object m_RegApiInstance = null;
        static Type m_regApiType = null;

        /// <summary>
        /// The Dispose method is looked up and called by reflection with no arguments, and errors
        /// are logged rather than thrown, so the COM caller never sees a failure.
        /// </summary>
        public void DeInitForClient()
        {
            try
            {
                MethodInfo mi = null;

                if (m_regApiType != null)
                {
                    // An overloaded Dispose makes GetMethod throw AmbiguousMatchException, which
                    // lands in the catch below before any state is reset.
                    mi = m_regApiType.GetMethod("Dispose");
                    if (mi != null)
                        mi.Invoke(m_RegApiInstance, BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
                    else
                        SmIaTrace.Write("WordDocumentAddin", "DeInitForClient", "Could not find Dispose method in SmClientWinApiHooks", SmIaErrorLevel.Error);
                }
                else
                {
                    // Returning here leaves the init flags and path unchanged, so a later init
                    // still sees the add-in as initialized.
                    SmIaTrace.Write("WordDocumentAddin", "DeInitForClient", "RegHook not yet initialized", SmIaErrorLevel.Error);
                    return;
                }

                // State is cleared even when Dispose was not found; a null instance lets the next
                // InstallRegistryHook create and attach a fresh hook, and the empty path lets the
                // next init accept any folder.
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                m_RegApiInstance = null;
                m_bInit = false;
                m_bInitForClient = false;
                m_manifestPath = "";

                SmIaTrace.Write("WordDocumentAddin", "DeInitForClient", "DeInitForclient exit", SmIaErrorLevel.Information);
            }
            catch (Exception e)
            {
                SmIaTrace.Write("WordDocumentAddin", "DeInitForClient", "Exception occured in DeInitForClient: " + e.ToString(), SmIaErrorLevel.Error);
            }
        }

        /// <summary>
        /// Always isolated. A repeat call with the same folder returns silently, while a different
        /// folder throws; the catch logs that throw, so the caller is not told and the first
        /// application's state stays.
        /// </summary>
        public void InitForClient(String manifestPath)
        {
            try
            {
                // The flags are only set at the end, so a failure partway leaves them false and
                // the next call runs the whole setup again.
                if (m_bInitForClient || m_bInit)
                {
                    if ((m_manifestPath != "") && (String.Compare(m_manifestPath, manifestPath) != 0))
                    {
                        // different addin path
                        throw new Exception("Addin cannot be initialized from two different integrating applications");
                    }
                    return;
                }

                // create new loggger from start
                SmIaTrace.ConfigureLogger(manifestPath);

                m_manifestPath = manifestPath;
                // This value, not NewDocument's parameter, is what CreateFactory later receives as
                // its isolation flag.
                m_bIsolated = true;
                if (m_SmActCtx == null)
                {
                    m_manifestPath = manifestPath;

                    // For a folder X the context gets X and X combined with
                    // WordAddinClient.manifest.
                    m_SmActCtx = new ActivationContext(m_manifestPath, System.IO.Path.Combine(m_manifestPath, m_manifestFile));

                    SmIaTrace.Write("WordDocumentAddin", "InitForClient", "create Activation Context", SmIaErrorLevel.Information);
                }

                // set the assembly resolve event 
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

                InstallRegistryHook(m_manifestPath);

                // Any failure here is logged inside LoadLibrary and does not stop the flags below
                // from being set.
                LoadLibrary(m_manifestPath, m_cppRuntime);


                m_bInitForClient = true;
                m_bInit = true;
            }
            catch (Exception e)
            {
                SmIaTrace.Write("WordDocumentAddin", "InitForClient", "Exception occured in InitForClient: " + e.ToString(), SmIaErrorLevel.Error);
            }
        }

        /// <summary>
        /// Unlike InitForClient, isolation is optional, and an instance already initialized for a
        /// client accepts any folder here without complaint.
        /// </summary>
        public void Init(String manifestPath, bool bIsolated, String sLogFilePath)
        {
           
            try
            {
                // Example: an Init with folder A followed by an Init with folder B throws and
                // logs, keeping A; the same sequence after InitForClient(A) returns silently.
                if (m_bInit)
                {
                    // addin is already initted, only check, that nopt the for the client
                    // second initialization only used if initialized for two different clients
                    if (m_bInitForClient == false)
                    {
                        if ((m_manifestPath != "") && (String.Compare(m_manifestPath, manifestPath) != 0))
                        {
                            // different addin path
                            throw new Exception("Addin cannot be initialized from two different integrating applications");
                        }
                    }
                    return;
                }

                // create new loggger from start
                SmIaTrace.ConfigureLogger(manifestPath);

                m_manifestPath = manifestPath;
                m_bIsolated = bIsolated;
                // Without isolation no activation context exists, so a later NewDocument with
                // bIsolated true logs and returns null.
                if ((m_SmActCtx == null) && m_bIsolated)
                {
                    m_manifestPath = manifestPath;

                    m_SmActCtx = new ActivationContext(m_manifestPath, System.IO.Path.Combine(m_manifestPath, m_manifestFile));

                    SmIaTrace.Write("WordDocumentAddin", "Init", "create Activation Context: manifestPath: " + m_manifestPath + ", manifestfile: " + m_manifestFile, SmIaErrorLevel.Information);
                }

                // set the assembly resolve event 
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

                InstallRegistryHook(m_manifestPath);

                LoadLibrary(m_manifestPath, m_cppRuntime);

                // Only m_bInit is set, so a later InitForClient returns early, or logs a mismatch
                // when its folder differs.
                m_bInit = true;
            }
            catch (Exception e)
            {
                SmIaTrace.Write("WordDocumentAddin", "Init", "Exception occured in create activation context: " + e.ToString(), SmIaErrorLevel.Error);
            }
        }

        /// <summary>
        /// The bIsolated argument only chooses whether the assembly load and factory call run
        /// inside the activation context. Both paths pass the same four arguments, and any
        /// exception yields null.
        /// </summary>
        public Object NewDocument(Object doc, Object metadata, bool bIsolated)
        {
            try
            {

                if (!bIsolated)
                {

                    SmIaTrace.Write("WordDocumentAddin", "NewDocument", "", SmIaErrorLevel.Information);
                    Assembly a = LoadAssembly(m_sWordDocAssembly);
                    SmIaTrace.Write("WordDocumentAddin", "NewDocument", "Loading Assembly: " + m_sWordDocAssembly, SmIaErrorLevel.Information);

                    // Passing true makes a missing class throw TypeLoadException, which the catch
                    // below turns into a null return.
                    Type t = a.GetType(m_sWordDocClass, true);
                    // The argument order must match CreateFactory's parameters: document,
                    // metadata, manifest folder, isolation flag from init.
                    Object[] Params = new Object[] { doc, metadata, m_manifestPath, m_bIsolated };

                    // The target is null because CreateFactory is static; the binding flags
                    // restrict the lookup to a public static method.
                    Object o = t.InvokeMember("CreateFactory", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, Params);
                    SmIaTrace.Write("WordDocumentAddin", "NewDocument", "called CreateFactory: proxy Object: " + o.ToString(), SmIaErrorLevel.Information);
                    return o;

                }

                // security note:
                // A user should not be able to substitute any file in the smIntegrationPath
                // directory because this would mean that he could run any executable on the machine. 
                // So we only have to worry about this folder if we use an absolute path only and check,
                // that the file is digitally signed

                if (m_SmActCtx == null)
                {
                    // Reached when no isolated init has run; the caller gets null, and this is
                    // logged only at information level.
                    SmIaTrace.Write("WordDocumentAddin", "NewDocument", "No Activation Context loaded. Call Init first.", SmIaErrorLevel.Information);
                    return null;
                }

                // The using block ends the activation even if loading or the factory throws.
                using (m_SmActCtx.Activate())
                {

                    SmIaTrace.Write("WordDocumentAddin", "NewDocument", "ThreadingState: " + Thread.CurrentThread.GetApartmentState().ToString(), SmIaErrorLevel.Information);
                    Assembly a = LoadAssembly(m_sWordDocAssembly);
                    SmIaTrace.Write("WordDocumentAddin", "NewDocument", "LoadAssembly: " + m_sWordDocAssembly, SmIaErrorLevel.Information);

                    Type t = a.GetType(m_sWordDocClass, true);
                    Object[] Params = new Object[] { doc, metadata, m_manifestPath, m_bIsolated };

                    Object o = t.InvokeMember("CreateFactory", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, Params);
                    SmIaTrace.Write("WordDocumentAddin", "NewDocument", "called CreateFactory: proxy Object: " + o.ToString(), SmIaErrorLevel.Information);
                    return o;
                }
            }
            catch (Exception e)
            {
                SmIaTrace.Write("WordDocumentAddin", "NewDocument", "error in creating new document: " + e.ToString(), SmIaErrorLevel.Error);
            }
            return null;
        }

        /// <summary>
        /// An explicit static constructor, even an empty one, means the type is not marked
        /// beforefieldinit, so static fields are initialized just before the first access to the
        /// type.
        /// </summary>
        static AddinUtilities()
        {
        }

        /// <summary>
        /// Runs only while no hook instance exists. Exceptions, for example a failed load leaving
        /// regAll null, go to the calling init's catch, which skips LoadLibrary and leaves the init
        /// flags unset.
        /// </summary>
        private void InstallRegistryHook(string manifestPath)
        {
            if (m_RegApiInstance == null)
            {

                // set log file for addin
                SmIaTrace.ConfigureLogger(m_manifestPath);

                // install reg hooks 
                Assembly regAll = LoadAssembly("SmClientWinApiHooks.dll");

                m_regApiType = null;
                MethodInfo mi = null;

                // Type.GetType by name returns null rather than throwing when the class is absent,
                // which leads to the error branch below.
                m_regApiType = regAll.GetType("SpeechMagic.InterActive.SmClientWinApiHooks.RegAll");


                SmIaTrace.Write("WordDocument", "CreateFactory", "setting up registry hook. ", SmIaErrorLevel.Information);
                if (m_regApiType != null)
                {

                    // Needs a public parameterless constructor; if the type is missing, the
                    // instance stays null and the next init tries again.
                    m_RegApiInstance = Activator.CreateInstance(m_regApiType);

                    mi = m_regApiType.GetMethod("Attach");
                    if (mi != null)
                        mi.Invoke(m_RegApiInstance, BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
                    else
                        SmIaTrace.Write("WordDocument", "CreateFactory", "Could not find Attach method in SmClientWinApiHooks", SmIaErrorLevel.Error);

                }
                else
                {
                    SmIaTrace.Write("WordDocument", "CreateFactory", "Could not find RegAll class in SmClientWinApiHooks", SmIaErrorLevel.Error);
                }
            }
        }

        /// <summary>
        /// Probes the given folder first, then its parent. Example: for folder P with the DLL only
        /// in P's parent, the first Exists check fails and the parent copy is loaded natively.
        /// Errors are logged, never thrown.
        /// </summary>
        void LoadLibrary(String path, string dllname)
        {
            try
            {
                // find runtime where d.dll is located in bin directory or one directory below

                string filename = System.IO.Path.Combine(path, dllname);
                SmIaTrace.Write("WordDocumentAddin", "LoadLibrary", filename, SmIaErrorLevel.Information);
                if (!System.IO.File.Exists(filename))
                {
                    // search other directories
                    filename = System.IO.Path.Combine(new System.IO.DirectoryInfo(path).Parent.FullName, dllname);
                    // A path at a drive root has no parent, so Parent is null and the resulting
                    // exception is caught below.
                    if (!System.IO.File.Exists(filename))
                    {
                        SmIaTrace.Write("WordDocument", "LoadLibrary", "Could not find file: " + filename, SmIaErrorLevel.Error);
                        return;
                    }

                }
                Kernel32.LoadLibrary(filename);
                SmIaTrace.Write("WordDocument", "LoadLibrary", "Runtime loaded: " + filename, SmIaErrorLevel.Information);
            }
            catch (System.Exception e)
            {

                SmIaTrace.Write("WordDocument", "LoadLibrary", e.ToString(), SmIaErrorLevel.Error);

            }

        }

        /// <summary>
        /// Loads the file from the manifest folder and then asks the AppDomain for the same
        /// identity by full name, so the result comes from normal binding, or from the resolve
        /// handler when probing fails. Exceptions from that second step are not caught here, and a
        /// failed first load returns null.
        /// </summary>
        Assembly LoadAssembly(string name)
        {
            SmIaTrace.Write("WordDocumentAddin", "LoadAssembly", name, SmIaErrorLevel.Information);

            Assembly resolvedAssembly = null;
            try
            {
                resolvedAssembly = Assembly.LoadFrom(m_manifestPath + "/" + name);
            }
            catch (Exception e)
            {
                SmIaTrace.Write("WordDocumentAddin", "LoadAssembly", "Assembly.LoadFrom: " + e.ToString(), SmIaErrorLevel.Error);
            }

            if (resolvedAssembly != null)
            {
                resolvedAssembly = AppDomain.CurrentDomain.Load(resolvedAssembly.GetName());
            }

            return resolvedAssembly;

        }

        Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Detailed failure traces are off by default, so failed attempts log only the summary
            // error below.
            bool enableTrace = false;

            Assembly reqAss = null;

            string sAssName = new AssemblyName(args.Name).Name + ".dll";
            string sAssPath = (this.m_SmActCtx != null) ? this.m_SmActCtx.Path : m_manifestPath;

            SmIaTrace.Write("WordDocumentAddin", "CurrentDomain_AssemblyResolve", "Trying to load " + sAssName + " from location \"" + sAssPath + "\"", SmIaErrorLevel.Information);

            try
            {
                reqAss = Assembly.LoadFrom(Path.Combine(sAssPath, sAssName));
            }
            catch (Exception e)
            {
                if (enableTrace)
                {
                    SmIaTrace.Write("WordDocumentAddin", "CurrentDomain_AssemblyResolve", "Load from location \"" + sAssPath + "\" failed: " + e.ToString(), SmIaErrorLevel.Information);

                }
            }

            if (null == reqAss)
            {
                SmIaTrace.Write("WordDocumentAddin", "CurrentDomain_AssemblyResolve", "Trying to load " + sAssName + " from location \"" + sAssPath + "\"", SmIaErrorLevel.Information);

                try
                {
                    reqAss = Assembly.LoadFrom(Path.Combine(sAssPath, sAssName));
                }
                catch (Exception e)
                {
                    if (enableTrace)
                    {
                        SmIaTrace.Write("WordDocumentAddin", "CurrentDomain_AssemblyResolve", "Load from location \"" + sAssPath + "\" failed: " + e.ToString(), SmIaErrorLevel.Information);

                    }
                }

                // Returning null tells the runtime that this handler could not supply the
                // assembly, so the original load fails with the runtime's own exception.
                if (null == reqAss)
                {
                    SmIaTrace.Write("WordDocumentAddin", "CurrentDomain_AssemblyResolve", "AssemblyResolve failed. Assembly " + sAssName + " could not be loaded.", SmIaErrorLevel.Error);
                }
            }

            return reqAss;
        }
    }
}
