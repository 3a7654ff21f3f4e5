/*
 * Holds the data objects that carry a Lorvatia recorder's connection settings and camera
 * selections for an HTML configuration page. LorvatiaRecorderContract is either created blank or
 * filled from an existing LorvatiaRecorder for editing. CamerasFormData carries a chosen set of
 * cameras plus recording options, and CamerasReturnData reports a success flag, a Guid and an
 * error message. CamerasList groups camera names or ids with a time and trigger ids, and compares
 * selections by content.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using Infinias.EAC.RuleAction.Discovery;
using WebSerializer;
using log4net;
using evAPI;

namespace Lorvatia.Video
{
    public class LorvatiaRecorderContract: CustomConfigurationBase<LorvatiaRecorderContract, LorvatiaRecorder>
    {
        /// <summary>
        /// Default render mode with no fields filled; only the template name is set.
        /// </summary>
        public LorvatiaRecorderContract(): base(RenderMode.Default)
        {
            DefaultHtmlPage = "LorvatiaVideoConfig.st";
        }

        /// <summary>
        /// Editor mode: copies the address, port, both credential values, Id and Name from the
        /// existing recorder, and takes both credential values from one GetCredentials result.
        /// </summary>
        public LorvatiaRecorderContract(LorvatiaRecorder recorder): base(RenderMode.Editor)
        {
            DefaultHtmlPage = "LorvatiaVideoConfig.st";
            this.IPAddress = recorder.IPAddress;
            this.Port = recorder.Port;

            Credentials cred = recorder.GetCredentials();
            this.Username = cred.Username;
            this.Password = cred.Password;
            Id = recorder.Id;
            Name = recorder.Name;
        }

        public string Name
        {
            get;
            set;
        }

        public string IPAddress
        {
            get;
            set;
        }

        public int Port
        {
            get;
            set;
        }

        public bool IPAddressIsError
        {
            get;
            set;
        }

        public bool PortIsError
        {
            get;
            set;
        }
        public bool UsernameIsError
        {
            get;
            set;
        }

        public bool PasswordIsError
        {
            get;
            set;
        }

        /// <summary>
        /// Returns true for any contents, including an empty IPAddress or a zero Port, and sets
        /// none of the IsError flags.
        /// </summary>
        public override bool Validate()
        {
            return true;
        }
    }


    public class CamerasFormData
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can Add to them or read Count
        /// without a null check, unless something later assigns null through a setter.
        /// </summary>
        public CamerasFormData()
        {
            CameraNames = new List<string>();
            CameraIds = new List<uint>();
        }


        public string DeviceId
        {
            get;
            set;
        }

        public List<string> CameraNames
        {
            get;
            set;
        }

        public List<uint> CameraIds
        {
            get;
            set;
        }

        public bool Recording
        {
            get;
            set;
        }

        public int Duration
        {
            get;
            set;
        }

        public string Overlay
        {
            get;
            set;
        }

        public int PreAlarm
        {
            get;
            set;
        }

        public int PostAlarm
        {
            get;
            set;
        }
    }

    public class CamerasReturnData: SerializableContract<CamerasReturnData>
    {
        /// <summary>
        /// Leaves Success false, Guid as Guid.Empty and ErrorMessage null.
        /// </summary>
        public CamerasReturnData()
        {
        }
        
        public CamerasReturnData(bool success, Guid guid, string errorMsg)
        {
            Success = success;
            Guid = guid;
            ErrorMessage = errorMsg;
        }

        public bool Success
        {
            get;
            set;
        }

        public string ErrorMessage
        {
            get;
            set;
        }

        public Guid Guid
        {
            get;
            set;
        }

        /// <summary>
        /// Converts by calling ToString on the instance, so a null CamerasReturnData throws
        /// NullReferenceException instead of yielding null.
        /// </summary>
        public static implicit operator string(CamerasReturnData c)
        {
            return c.ToString();
        }
    }

    /// <summary>
    /// Each constructor fills either CameraNames or CameraIds and sets the other to a new empty
    /// list, so Equals can read both Counts. The passed lists are stored by reference, not copied.
    /// The two single-list constructors also set Time to DateTime.MinValue, Guid to Guid.Empty and
    /// TriggerIds to an empty list.
    /// </summary>
    class CamerasList
    {
        public CamerasList(List<string> names)
        {
            Time = DateTime.MinValue;
            CameraNames = names;
            CameraIds = new List<uint>();
            TriggerIds = new List<int>();
            Guid = Guid.Empty;
        }

        public CamerasList(List<uint> ids)
        {
            Time = DateTime.MinValue;
            CameraNames = new List<string>();
            TriggerIds = new List<int>();
            CameraIds = ids;
            Guid = Guid.Empty;
        }

        public CamerasList(DateTime time, Guid guid, List<string> names, List<int> triggerIds)
        {
            Time = time;
            CameraNames = names;
            CameraIds = new List<uint>();
            TriggerIds = triggerIds;
            Guid = guid;
        }

        public CamerasList(DateTime time, Guid guid, List<uint> ids, List<int> triggerIds)
        {
            Time = time;
            CameraNames = new List<string>();
            TriggerIds = triggerIds;
            CameraIds = ids;
            Guid = guid;
        }

        public Guid Guid
        {
            get;
            set;
        }

        public DateTime Time
        {
            get;
            set;
        }

        public List<string> CameraNames
        {
            get;
            set;
        }

        public List<uint> CameraIds
        {
            get;
            set;
        }

        public List<int> TriggerIds
        {
            get;
            set;
        }

        /// <summary>
        /// Equality looks only at CameraNames and CameraIds, ignores order, and ignores Time, Guid
        /// and TriggerIds. It checks that the counts match and then that each element here occurs
        /// in the other list, so duplicates are not paired one-for-one. For example, names [a, a,
        /// b] and [a, b, b] both have count 3, and each element appears in the other, so they
        /// compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            CamerasList c = obj as CamerasList;
            if(c == null)
            {
                return false;
            }
            if(CameraNames.Count != c.CameraNames.Count)
            {
                return false;
            }
            if(CameraIds.Count != c.CameraIds.Count)
            {
                return false;
            }
            foreach(string s in CameraNames)
            {
                if(!c.CameraNames.Contains(s))
                {
                    return false;
                }
            }
            foreach(UInt32 id in CameraIds)
            {
                if(!c.CameraIds.Contains(id))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
