using System;
using System.Xml.Serialization;

namespace FTObjects
{
    /// <summary>
    /// Zajednicke osobine objekata koje se cuvaju u Action DB, a obuhvataju sve tipove dokumenata (mail, file, custodian, empty)
    /// </summary>
    [Serializable]
    public class BaseItemInfo
    {
        #region Private fields
        /// <summary>
        /// Data common to every stored item type: GUID plus version.
        /// </summary>
        string _docGuid = string.Empty;

        int _version;
        #endregion Private fields

        public string DocGuid
        {
            get
            {
                return _docGuid;
            }
            set
            {
                _docGuid = value;
            }
        }
        public int Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        /// <summary>
        /// Parameterless constructor for serialization.
        /// </summary>
        public BaseItemInfo()
        {
        }
        public BaseItemInfo(string docGuid, int docVersion)
        {
            this._docGuid = docGuid;
            this._version = docVersion;
        }
    }
}
