/*
 * STAND-IN for the simulator's managed SimConnect library. The simulator itself is a host program
 * that is not rebuilt here, so this file holds only the members TorleNo calls, with the signatures
 * it uses. No simulator is ever reachable: the constructor throws as the real one does when the
 * simulator is not running, and every other call is accepted and does nothing. No data is made up.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LockheedMartin.Prepar3D.SimConnect
{
    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE = 10000000;
        public const uint SIMCONNECT_STATE_ON = (uint)SIMCONNECT_STATE.ON;

        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvSystemStateEventHandler(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);
        public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
        public delegate void RecvEventFilenameEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data);
        public delegate void RecvCamera6dofEventHandler(SimConnect sender, SIMCONNECT_RECV_CAMERA_6DOF data);
        public delegate void RecvAssignedObjectIdEventHandler(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data);

        /// <summary>
        /// None of these events is raised in this stub; the real library raises them from
        /// ReceiveMessage as messages arrive from the simulator.
        /// </summary>
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvSystemStateEventHandler OnRecvSystemState;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        public event RecvSimobjectDataBytypeEventHandler OnRecvSimobjectDataBytype;
        public event RecvEventEventHandler OnRecvEvent;
        public event RecvEventFilenameEventHandler OnRecvEventFilename;
        public event RecvCamera6dofEventHandler OnRecvCamera6dof;
        public event RecvAssignedObjectIdEventHandler OnRecvAssignedObjectId;

        /// <summary>
        /// There is no simulator to open a connection to, so this always fails.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            throw new COMException("No simulator is running (SimConnect stand-in).");
        }

        public void Dispose() { }
        public void ReceiveMessage() { }
        public void SubscribeToSystemEvent(Enum EventID, string SystemEventName) { }
        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID) { }
        public void RegisterDataDefineStruct<T>(Enum dwID) { }
        public void MapClientEventToSimEvent(Enum EventID, string EventName) { }
        public void AddClientEventToNotificationGroup(Enum GroupID, Enum EventID, bool bMaskable) { }
        public void SetInputGroupState(Enum GroupID, uint dwState) { }
        public void SetInputGroupPriority(Enum GroupID, uint uPriority) { }
        public void MapInputEventToClientEvent(Enum GroupID, string szInputDefinition, Enum DownEventID, uint DownValue, Enum UpEventID, uint UpValue, bool bMaskable) { }
        public void RemoveInputEvent(Enum GroupID, string szInputDefinition) { }
        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit) { }
        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type) { }
        public void RequestCameraRelative6DOF(Enum RequestID) { }
        public void RequestSystemState(Enum RequestID, string szState) { }
        public void AttachObjectToSimObject(uint dwObjectID, SIMCONNECT_DATA_XYZ vecOffset, SIMCONNECT_DATA_PBH rotOffset, string szContainerTitle, SIMCONNECT_DATA_XYZ vecOffsetObject, SIMCONNECT_DATA_PBH rotOffsetObject, Enum RequestID) { }
        public void ReleaseSimObjectFromSimObject(uint dwObjectID, uint dwObjectIDAttached) { }
        public void AttachSimObjectToSimObject(uint dwObjectID, SIMCONNECT_DATA_XYZ vecOffset, SIMCONNECT_DATA_PBH rotOffset, uint dwObjectIDAttached, SIMCONNECT_DATA_XYZ vecOffsetObject, SIMCONNECT_DATA_PBH rotOffsetObject) { }
        public void AIRemoveObject(uint ObjectID, Enum RequestID) { }
        public void ChangeView(string szName) { }
    }

    public enum SIMCONNECT_STATE
    {
        ON = 1
    }

    public enum SIMCONNECT_PERIOD
    {
        NEVER,
        ONCE,
        /// <summary>
        /// SIM_FRAME is 2 here. The real enum has VISUAL_FRAME before it, which makes it 3.
        /// </summary>
        SIM_FRAME
    }

    public enum SIMCONNECT_DATA_REQUEST_FLAG
    {
        DEFAULT = 0
    }

    public enum SIMCONNECT_DATATYPE
    {
        INT32,
        STRING256,
        XYZ
    }

    public enum SIMCONNECT_SIMOBJECT_TYPE
    {
        AIRCRAFT
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SIMCONNECT_DATA_XYZ
    {
        public double x;
        public double y;
        public double z;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SIMCONNECT_DATA_PBH
    {
        public double Pitch;
        public double Bank;
        public double Heading;
    }

    public class SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
    {
        public uint uEventID;
        public uint dwData;
    }

    public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT
    {
        public string szFileName;
    }

    public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV
    {
        public string szString;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA { }

    public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
    }

    public class SIMCONNECT_RECV_CAMERA_6DOF : SIMCONNECT_RECV
    {
        public float fDeltaXMeters;
        public float fDeltaYMeters;
        public float fDeltaZMeters;
        public float fPitchDeg;
        public float fBankDeg;
        public float fHeadingDeg;
    }
}
