/*
 * Tracks which shell listing references use which cached folder handles, refreshes the owning
 * windows when the cache reports changes under those folders, and frees stale references on a
 * background sweep. ReportReferenceUsage obtains and records handles, while ReportUnusedReference
 * only flags a reference. The sweep thread, or a direct FinallyCleanUpReference call, disposes a
 * reference's handles and forgets it. The three dictionaries share the same keys and are touched
 * only under dictionaryLock, which the sweep thread, the cache change callback and the public
 * methods all take. Terminate stops the sweep before shutting down the handles manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using CFS.Facades;
using IBardCommon.Platform;
using IBardCommon.Paths;
using IBardCommon.TranslatableMessages;
using IBardCore.FileSystem;
using IBardCoreStructure;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using MiddleLayerSubsystems;
using MiddleLayerSubsystems.Crypt;
using Timer=System.Threading.Timer;
using Utils;


namespace ZaldaVia
{
    public class ShellBrowsingManager
    {
        /// <summary>
        /// Age limits, in seconds since a reference last received a new handle, after which the
        /// sweep drops an important probe (10) or a reference flagged as unused (5).
        /// </summary>
        private const int IMPORTANT_TIMEOUT_SECS = 10;
        private const int IGNORED_TIMEOUT_SECS = 5;

        private readonly Thread listeningThread;
        private readonly ManualResetEvent stopListeningThreadSignal;
        private readonly FileSystemHandlesManager cacheHandlesManager;

        /// <summary>
        /// Handles held per reference; FinallyCleanUpReference disposes every handle in a
        /// reference's list before it removes the entry.
        /// </summary>
        private readonly Dictionary<IFileSystemHandleReference, List<IFileSystemHandle>>
               listingReferences = new Dictionary<IFileSystemHandleReference, List<IFileSystemHandle>>();
        /// <summary>
        /// Time the reference last received a new handle; the sweep measures both timeouts from
        /// this value, not from the unregister request.
        /// </summary>
        private readonly Dictionary<IFileSystemHandleReference, DateTime> registrationTimes = new Dictionary<IFileSystemHandleReference, DateTime>();
        /// <summary>
        /// True once ReportUnusedReference has flagged the reference; a later new handle for the
        /// same reference resets it to false.
        /// </summary>
        private readonly Dictionary<IFileSystemHandleReference, bool> unregisterRequests = new Dictionary<IFileSystemHandleReference, bool>();
        private readonly IGuiDispatcher iBardGUIProvider;

        /// <summary>
        /// Guards all three dictionaries; Monitor locks are reentrant, so the sweep can call
        /// FinallyCleanUpReference while it already holds this lock.
        /// </summary>
        private readonly Object dictionaryLock = new Object();

        public ShellBrowsingManager(FileSystemHandlesManager handlesManager , IGuiDispatcher guiProvider)
        {
            stopListeningThreadSignal = new ManualResetEvent(false);
            //This thread is responsible for cleaning up unused pointers to handles
            listeningThread = new Thread(delegate()
                                             {
                                                 // Wakes every 5000 ms and exits as soon as the stop
                                                 // signal is set, so Terminate waits at most for the
                                                 // sweep in progress.
                                                 while (!stopListeningThreadSignal.WaitOne(5000))
                                                 {
                                                     // Stale references are collected first and removed
                                                     // after the scan, because removing keys while
                                                     // enumerating Keys would invalidate the enumerator.
                                                     LinkedList<FileSystemHandleReference> removeList = new LinkedList<FileSystemHandleReference>();
                                                     lock (dictionaryLock)
                                                     {
                                                         foreach (FileSystemHandleReference reference in listingReferences.Keys)
                                                         {
                                                             // A non-zero window component whose window is no
                                                             // longer valid is dropped at once, whatever its age
                                                             // or its unused flag.
                                                             if (reference.WindowComponent != 0 && !iBardGUIProvider.GetGui(GuiProviderContext.InteractiveGui).IsValidWindowsHandle(new IntPtr(reference.WindowComponent)))
                                                             {
                                                                 removeList.AddLast(reference);
                                                             }
                                                             else if (IsImportantProbe(reference) && SecondsPassedSinceRefresh(reference, IMPORTANT_TIMEOUT_SECS))
                                                             {
                                                                 // Important probes (desktop window, zero window or
                                                                 // agent temporary reference) are dropped 10 s after
                                                                 // their last new handle, even without an unregister
                                                                 // request.
                                                                 removeList.AddLast(reference);
                                                             }
                                                             else if (unregisterRequests[reference] && SecondsPassedSinceRefresh(reference, IGNORED_TIMEOUT_SECS))
                                                             {
                                                                 // Example: a reference registered at t=0 and flagged
                                                                 // unused at t=3 goes at the first sweep after t=5;
                                                                 // if it is flagged at t=8 instead, it goes at the
                                                                 // next sweep after t=8.
                                                                 removeList.AddLast(reference);
                                                             }
                                                         }
                                                         foreach (FileSystemHandleReference reference in removeList)
                                                         {
                                                             // Runs while the lock is still held;
                                                             // FinallyCleanUpReference re-enters the lock and
                                                             // disposes the reference's handles.
                                                             FinallyCleanUpReference(reference);
                                                         }
                                                     }
                                                 }
                                             });

            listeningThread.Name = Translator.Instance.UI_ShellBrowsingPathRefreshingThreadName;
            // A background thread, so it does not keep the process alive when Terminate is never
            // called.
            listeningThread.IsBackground = true;
            listeningThread.Start();

            cacheHandlesManager = handlesManager;
            //The registered thread should have higher priority than the ones the Cache might want to register later on
            cacheHandlesManager.AddChangeListener(OnCacheChange, ListenerWakeupFrequency.InteractiveResponse);
            iBardGUIProvider = guiProvider;
        }


        /// <summary>
        /// Desktop window handle, read once for the type; a reference whose window component equals
        /// it counts as an important probe.
        /// </summary>
        private static readonly UInt32 desktopWindowHandle = (UInt32)(int) NativeMethods.GetDesktopWindow();
        private static bool IsImportantProbe(FileSystemHandleReference reference)
        {
            return (reference.WindowComponent == desktopWindowHandle || reference.WindowComponent == 0 || reference.AgentTemporaryReference);
        }

        private void RefreshIBardWindow(IntPtr ibardWindowHandle)
        {
            iBardGUIProvider.GetGui(GuiProviderContext.InteractiveGui).ForceRefreshIBardWindow(ibardWindowHandle);
        }

        private bool SecondsPassedSinceRefresh(FileSystemHandleReference reference, int seconds)
        {
            // Both sides use local DateTime.Now, and the test is strictly greater, so a reference
            // exactly at the limit survives until the next sweep.
            return (DateTime.Now - registrationTimes[reference]).TotalSeconds > seconds;
        }

        private void OnCacheChange(ICollection<ICacheChangeDescription> changes)
        {
            lock (dictionaryLock)
            {
                // Used as a set, so each window is refreshed once per callback however many
                // changes or handles match it.
                Dictionary<IntPtr, bool> windowsToRefresh = new Dictionary<IntPtr, bool>();
                foreach (ICacheChangeDescription change in changes)
                {
                    foreach (FileSystemHandleReference reference in listingReferences.Keys)
                    {
                        List<IFileSystemHandle> refList = listingReferences[reference];
                        foreach (IFileSystemHandle folderRef in refList)
                        {
                            // && binds tighter than ||, so a single-level change matches a handle
                            // whose path equals ParentAffected, and a subtree change matches
                            // handles for which ParentAffected reports itself as an ancestor path.
                            if (change.WholeSubtreeAffected == false && folderRef.GetInternalPath().Equals(change.ParentAffected) || change.WholeSubtreeAffected && change.ParentAffected.IsAncestorPathOf(folderRef.GetInternalPath()))
                            {
                                if (!windowsToRefresh.ContainsKey(new IntPtr(reference.WindowComponent)))
                                {
                                    windowsToRefresh.Add(new IntPtr(reference.WindowComponent), true);
                                }
                            }
                        }
                    }
                }
               
                // Windows are refreshed while the lock is still held, so new reference reports
                // wait until every matched window has been asked to refresh.
                foreach (IntPtr win in windowsToRefresh.Keys)
                {
                    RefreshIBardWindow(win);
                    Console.WriteLine(Translator.Instance.UI_ShellBrowsingDebugPathsWindowOutputDone + win);
                }
            }
        }

        private EventWaitHandle CreateMarkerWithTemplate(IFileSystemHandleReference reference, string templateName)
        {
            // The template is formatted with the window component as its only argument, so each
            // window gets its own named event.
            string name = String.Format(templateName, reference.WindowComponent);
            EventWaitHandleSecurity sec = new EventWaitHandleSecurity();
            // The rule grants the world SID full control over the named event, so any process can
            // open it by name.
            sec.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
            bool createdNew;
            EventWaitHandle marker = new EventWaitHandle(false, EventResetMode.ManualReset, name, out createdNew, sec);
            // When an event with this name already existed, it may still be signaled; Reset clears
            // it so the caller starts from the unsignaled state.
            marker.Reset();
            return marker;
        }

        /// <summary>
        /// Returns a named manual-reset marker for the two counted kinds and null for any other
        /// type; nothing here keeps a reference to the returned handle.
        /// </summary>
        public WaitHandle CreateListingProcess(IFileSystemHandleReference reference, ShellListingProcessType type)
        {
            if(type == ShellListingProcessType.ImportantlyCounted)
            {
                return CreateMarkerWithTemplate(reference, Translator.Instance.UI_ShellBrowsingCountdownBufferMarker);
            }
            if(type == ShellListingProcessType.Ignored)
            {
                return CreateMarkerWithTemplate(reference, Translator.Instance.UI_ShellBrowsingIgnoredBufferMarker);
            }
            return null;
        }
        public void TerminateListingProcesses(IFileSystemHandleReference reference)
        {
        }
        public IFileSystemHandle ReportReferenceUsage(IFileSystemHandleReference reference, InternalPath idPath)
        {
            lock (dictionaryLock)
            {
                // A first report creates an empty list; for a known reference, an equal path
                // returns the existing handle and leaves the timestamp and the unused flag
                // unchanged.
                if (!listingReferences.ContainsKey(reference))
                {
                    listingReferences[reference] = new List<IFileSystemHandle>();
                }
                else if (listingReferences[reference].Count > 0)
                {
                    foreach (IFileSystemHandle existingHandle in listingReferences[reference])
                    {
                        if (existingHandle.GetInternalPath().Equals(idPath))
                        {
                            return existingHandle;
                        }
                    }
                }
                // A new path is checked with the handles manager before a handle is obtained; the
                // handle is then stored, the timestamp renewed and any unused flag cleared.
                cacheHandlesManager.CheckPath(idPath);
                IFileSystemHandle handle = cacheHandlesManager.ObtainHandle(idPath);
                listingReferences[reference].Add(handle);
                registrationTimes[reference] = DateTime.Now;
                unregisterRequests[reference] = false;
                return handle;
            }
        }
        public void ReportUnusedReference(IFileSystemHandleReference reference)
        {
            lock (dictionaryLock)
            {
                // Only flags the reference; its handles stay alive until the sweep finds it older
                // than IGNORED_TIMEOUT_SECS.
                unregisterRequests[reference] = true;
            }
            //Old item will be cleaned up after 5 seconds or further more by the listening thread
        }

        public void FinallyCleanUpReference(IFileSystemHandleReference reference)
        {
            lock (dictionaryLock)
            {
                // An unregistered reference is logged as an InvalidOperationException instead of
                // being thrown, so a repeated cleanup call does not interrupt the caller.
                if(listingReferences.ContainsKey(reference))
                {
                    foreach (IFileSystemHandle handle in listingReferences[reference])
                    {
                        handle.Dispose();
                    }
                    listingReferences.Remove(reference);
                    registrationTimes.Remove(reference);
                }
                else
                {
                    Logger.WriteException(new InvalidOperationException(Translator.Instance.UI_ShellBrowsingDebugPathsListingReferencesOut));
                }
            }
        }


        public void Terminate()
        {
             // The sweep must stop before the handles manager terminates, because a sweep in
             // progress disposes handles that manager handed out.
             stopListeningThreadSignal.Set();
             listeningThread.Join();
             cacheHandlesManager.Terminate();
        }
    }
}
