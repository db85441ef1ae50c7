/*
 * Holds the application settings as a flat set of read-write properties, each backed by one
 * private field, in the shape XmlSerializer can write out and read back. XmlSerializer only
 * handles public members, so only the XmlIgnore marks on properties have any effect. Those marks
 * keep the MMDevice handles, the provisioning password, Port, Name and Username_zoiper out of the
 * saved form. Setters store values as given, with no checks. GetCurrentProfile links Profiles and
 * LastProfileUsed, so Profiles must be assigned before it is called.
 */
using NAudio.CoreAudioApi;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace DorleLia.Constantes
{
    [Serializable]
    public class ConfigApp
    {

        /// <summary>
        /// These XmlIgnore marks on private fields change nothing for XmlSerializer, which never
        /// reads private members; the matching marked properties are what keep these values out of
        /// the saved XML.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        private MMDevice m_defautInput;
        [System.Xml.Serialization.XmlIgnore]
        private MMDevice m_defautOutput;
        [System.Xml.Serialization.XmlIgnore]
        private MMDevice m_defautOutputRinging;

        [System.Xml.Serialization.XmlIgnore]
        private string m_password_provisioning;
        [System.Xml.Serialization.XmlIgnore]
        private int m_port;
        [System.Xml.Serialization.XmlIgnore]
        private string m_name;

        [System.Xml.Serialization.XmlIgnore]
        private string m_sipDomaine;

        [System.Xml.Serialization.XmlIgnore]
        private string m_username_zoiper;

        /// <summary>
        /// XmlSerializer runs the parameterless constructor and then assigns only the elements
        /// present in the input, so 2000 stays whenever the loaded XML has no TimeToDeleteOldCall
        /// element.
        /// </summary>
        private int m_timeToDeleteOldCall = 2000;

        /// <summary>
        /// The nullable bools and floats stay null until set, so a setting that was never chosen
        /// can be told apart from an explicit false or 0.
        /// </summary>
        private bool? m_autoConnection;
        private bool? m_autoStartWindows;
        private string m_domaine;
        private DeviceInfo m_inputDevice;
        private float? m_inputVolume;
        private DeviceInfo m_outputDevice;
        private float? m_outputRingingVolume;
        private float? m_outputVolume;
        private string m_password;
        private DeviceInfo m_ringingDevice;
        /// <summary>
        /// An enum field that is never set holds its zero value: Disabled here, Disabled for
        /// m_popup_type and Normal for m_popupSize.
        /// </summary>
        private RingDuringCallType m_ringingDuringCall;
        private string m_ringingFileUri;
        private bool? m_startMinimized;
        private bool? m_use_sennheiser_dwpro;
        private bool? m_wireless_headset_type;
        private bool? m_usePersonalRinging;
        private string m_username;

        private int m_enableAgc;
        private bool m_topMost;
        private string m_sipProxy;
        /// <summary>
        /// Null until assigned or deserialized; in that state GetCurrentProfile throws
        /// ArgumentNullException from FirstOrDefault.
        /// </summary>
        private ObservableCollection<Profile> m_profiles;
        /// <summary>
        /// The XML element takes its name from the LastProfileUsed property, not from this field,
        /// so renaming the field leaves saved files readable.
        /// </summary>
        private string m_lastProfilUsed;

        private int m_transportPort;
        private bool m_isUpToDate;
        /// <summary>
        /// "~" is kept as the value whenever the loaded XML has no Popup_hide_delay element.
        /// </summary>
        private string m_popup_hide_delay = "~";
        private string m_softphoneVersion;
        private string m_lastSavedSoftphoneVersion;
        private bool m_byPassUpdate;
        private PopupType m_popup_type;
        private PopupSize m_popupSize;

        /// <summary>
        /// XmlSerializer requires a public parameterless constructor to create the object before
        /// setting properties; field initializers such as the 2000 and "~" defaults run as part of
        /// it.
        /// </summary>
        public ConfigApp()
        {
        }

        /// <summary>
        /// Returns the first profile in collection order whose Id equals LastProfileUsed, or null
        /// if none matches. When two profiles share an Id, the earlier one is returned.
        /// </summary>
        public Profile GetCurrentProfile()
        {
            return m_profiles.FirstOrDefault(prof => prof.Id == LastProfileUsed);
        }

        public string Username
        {
            get { return m_username; }
            set { m_username = value; }
        }

        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        public bool? AutoConnection
        {
            get { return m_autoConnection; }
            set { m_autoConnection = value; }
        }

        public DeviceInfo InputDevice
        {
            get { return m_inputDevice; }
            set { m_inputDevice = value; }
        }

        public DeviceInfo OutputDevice
        {
            get { return m_outputDevice; }
            set { m_outputDevice = value; }
        }

        public DeviceInfo RingingDevice
        {
            get { return m_ringingDevice; }
            set { m_ringingDevice = value; }
        }

        public string RingingFileUri
        {
            get { return m_ringingFileUri; }
            set { m_ringingFileUri = value; }
        }

        public bool? AutoStartWindows
        {
            get
            {
                return m_autoStartWindows;
            }
            set { m_autoStartWindows = value; }
        }

        public bool? StartMinimized
        {
            get { return m_startMinimized; }
            set { m_startMinimized = value; }
        }

        public float? OutputVolume
        {
            get
            {
                return m_outputVolume;
            }
            set { m_outputVolume = value; }
        }

        public float? InputVolume
        {
            get { return m_inputVolume; }
            set { m_inputVolume = value; }
        }

        public int TimeToDeleteOldCall
        {
            get { return m_timeToDeleteOldCall; }
            set { m_timeToDeleteOldCall = value; }
        }

        /// <summary>
        /// Not written to the XML, so the value exists only for the current run and is empty again
        /// after a reload.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string Username_zoiper
        {
            get { return m_username_zoiper; }
            set { m_username_zoiper = value; }
        }

        /// <summary>
        /// Excluded from serialization, so the provisioning password never reaches the saved config
        /// file.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string PasswordProvisioning
        {
            get { return m_password_provisioning; }
            set { m_password_provisioning = value; }
        }

        public bool? UsePersonalRinging
        {
            get { return m_usePersonalRinging; }
            set { m_usePersonalRinging = value; }
        }

        /// <summary>
        /// Not serialized, unlike TransportPort, which is saved.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int Port
        {
            get { return m_port; }
            set { m_port = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public RingDuringCallType RingingDuringCallType
        {
            get { return m_ringingDuringCall; }
            set { m_ringingDuringCall = value; }
        }

        /// <summary>
        /// MMDevice handles are runtime audio objects, so they are excluded from the XML and must
        /// be set again after loading.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public MMDevice DefautInput
        {
            get { return m_defautInput; }
            set { m_defautInput = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public MMDevice DefautOutput
        {
            get { return m_defautOutput; }
            set { m_defautOutput = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public MMDevice DefautOutputRinging
        {
            get { return m_defautOutputRinging; }
            set { m_defautOutputRinging = value; }
        }

        public float? OutputRingingVolume
        {
            get { return m_outputRingingVolume; }
            set { m_outputRingingVolume = value; }
        }

        /// <summary>
        /// Serialized despite the XmlIgnore on its backing field, because only the property's own
        /// attributes count.
        /// </summary>
        public string SipDomaine
        {
            get { return m_sipDomaine; }
            set { m_sipDomaine = value; }
        }

        public bool? Use_sennheiser_dwpro
        {
            get { return m_use_sennheiser_dwpro; }
            set { m_use_sennheiser_dwpro = value; }
        }

        public bool? WirelessHeadsetType
        {
            get { return m_wireless_headset_type; }
            set { m_wireless_headset_type = value; }
        }
        public int EnableAgc
        {
            get { return m_enableAgc; }
            set { m_enableAgc = value; }
        }
        public bool TopMost
        {
            get { return m_topMost; }
            set { m_topMost = value; }
        }
        public string SipProxy
        {
            get { return m_sipProxy; }
            set { m_sipProxy = value; }
        }

        /// <summary>
        /// The setter swaps in a whole new collection, so handlers attached to the old collection's
        /// change events stop receiving updates.
        /// </summary>
        public ObservableCollection<Profile> Profiles
        {
            get { return m_profiles; }
            set { m_profiles = value; }
        }

        public string LastProfileUsed
        {
            get { return m_lastProfilUsed; }
            set { m_lastProfilUsed = value; }
        }

        public int TransportPort
        {
            get { return m_transportPort; }
            set { m_transportPort = value; }
        }

        public bool IsUpToDate
        {
            get { return m_isUpToDate; }
            set { m_isUpToDate = value; }
        }

        public string Popup_hide_delay
        {
            get { return m_popup_hide_delay; }
            set { m_popup_hide_delay = value; }
        }
        public string SoftphoneVersion
        {
            get { return m_softphoneVersion; }
            set { m_softphoneVersion = value; }
        }

        public bool ByPassUpdate
        {
            get { return m_byPassUpdate; }
            set { m_byPassUpdate = value; }
        }

        public string LastSavedSoftphoneVersion
        {
            get { return m_lastSavedSoftphoneVersion; }
            set { m_lastSavedSoftphoneVersion = value; }
        }

        public PopupType PopupType
        {
            get { return m_popup_type; }
            set { m_popup_type = value; }
        }

        public PopupSize PopupSize
        {
            get { return m_popupSize; }
            set { m_popupSize = value; }
        }
    }
}
