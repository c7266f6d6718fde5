// Stand-in for the Unity engine (not Unity): Application, SystemInfo, Debug and the Android Java
// bridge. Their values are settings that the host can set, so that offline and Android or iOS
// branches can be run on this machine.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer,
        WindowsPlayer,
        OSXPlayer,
        Android,
        IPhonePlayer
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        public static string version { get; set; } = "1.0";

        public static RuntimePlatform platform { get; set; } =
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BookStore");

        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>
        /// Asks the frame loop to stop; the host then sends the quit message.
        /// </summary>
        public static void Quit()
        {
            FrameLoop.quitRequested = true;
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier { get; set; } = Environment.MachineName.ToLowerInvariant();

        public static string operatingSystem { get; set; } = RuntimeInformation.OSDescription;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine(exception);
        }
    }

    /// <summary>
    /// Answers the calls that read the device id: every object handed on stands for the Java
    /// object of that name, and the secure settings answer SystemInfo.deviceUniqueIdentifier.
    /// It holds no native reference, so Dispose has nothing to release.
    /// </summary>
    public class AndroidJavaObject : IDisposable
    {
        protected readonly string className;

        public AndroidJavaObject(string className)
        {
            this.className = className;
        }

        public T Call<T>(string methodName, params object[] args)
        {
            return (T)(object)new AndroidJavaObject(className + "." + methodName);
        }

        public T GetStatic<T>(string fieldName)
        {
            return (T)(object)new AndroidJavaObject(className + "." + fieldName);
        }

        public T CallStatic<T>(string methodName, params object[] args)
        {
            return (T)(object)SystemInfo.deviceUniqueIdentifier;
        }

        public void Dispose()
        {
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }
    }
}
