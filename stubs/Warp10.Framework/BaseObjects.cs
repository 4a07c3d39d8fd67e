// Stand-in for the Warp10 framework (Warp10.Framework.BaseObjects), which no package registry serves.
// It holds only the members that the Export File Generator calls: the business-object base class
// with change tracking and saved states, the result and error types, JSON serialization by data
// contract and AES encryption of strings.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Warp10.Framework.Common.Lookup;
using Warp10.Framework.Validation;

namespace Warp10.Framework.BaseObjects
{
    /// <summary>
    /// Base of every business object: modified flags, original values, errors, loaded and deleted
    /// states, and named snapshots that a failed save restores.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class BaseClass : INotifyPropertyChanged, ICloneable
    {
        #region Enums

        public enum LoadedStates { NotLoaded, Lookup, SearchResult, FullyLoaded }

        public enum DeletedStates { NotDeleted, MarkedForDeletion, Deleted }

        #endregion

        #region Fields

        // Data contract deserialization runs no constructor, so the collections are made on first use.
        [NonSerialized] private Dictionary<string, object> m_originalPropertyValues;
        [NonSerialized] private BaseErrorMessageCollection m_errors;
        [NonSerialized] private Dictionary<string, BaseClass> m_savedStates;
        private Guid m_objectIdentifier;
        private bool m_modified;
        private bool m_childrenModified;

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        public virtual bool Modified {
            get { return m_modified; }
            set { m_modified = value; }
        }

        public virtual bool ChildrenModified {
            get { return m_childrenModified; }
            set { m_childrenModified = value; }
        }

        public virtual bool AnyModified {
            get { return Modified || ChildrenModified; }
            set {
                Modified = value;
                ChildrenModified = value;
            }
        }

        /// <summary>While set, property setters do not mark the object modified.</summary>
        public bool ObjectLocked { get; set; }

        public LoadedStates LoadedState { get; set; }

        public DeletedStates DeletedState { get; set; }

        /// <summary>The value each property had before its first change, by property name.</summary>
        public Dictionary<string, object> OriginalPropertyValues {
            get { return m_originalPropertyValues ??= new Dictionary<string, object>(); }
        }

        public BaseErrorMessageCollection Errors {
            get { return m_errors ??= new BaseErrorMessageCollection(); }
        }

        #endregion

        #region Methods

        public abstract object Clone();

        public abstract bool IsNew();

        public abstract bool IsValid();

        public abstract bool AllChildrenLoaded();

        public abstract void UpdateChildCounts(bool p_zeroCountsOut);

        public virtual void LockObject() {
            ObjectLocked = true;
        }

        public virtual void UnlockObject() {
            ObjectLocked = false;
        }

        /// <summary>Resets the base state; derived classes reset their own fields.</summary>
        public virtual void Clear() {
            Errors.Clear();
            LoadedState = LoadedStates.NotLoaded;
            DeletedState = DeletedStates.NotDeleted;
        }

        public virtual void Assign(BaseClass p_item) {
            Assign(p_item, false);
        }

        public virtual void Assign(BaseClass p_item, bool p_copyObjectIdentifier) {
            if (p_item == null) {
                throw new BaseException("Passed in object is null.");
            }
            LoadedState = p_item.LoadedState;
            DeletedState = p_item.DeletedState;
            if (p_copyObjectIdentifier) {
                m_objectIdentifier = p_item.m_objectIdentifier;
            }
        }

        /// <summary>Turns the object into an unsaved copy with an identifier of its own.</summary>
        public virtual void MakeNew() {
            m_objectIdentifier = Guid.NewGuid();
            LoadedState = LoadedStates.NotLoaded;
            DeletedState = DeletedStates.NotDeleted;
        }

        public bool IsReadyForSave() {
            return IsValid() && AllChildrenLoaded();
        }

        public string GetObjectIdentifier() {
            if (m_objectIdentifier == Guid.Empty) {
                m_objectIdentifier = Guid.NewGuid();
            }
            return GetType().Name + "[" + m_objectIdentifier + "]";
        }

        public object GetPropertyValue(string p_propertyName) {
            PropertyInfo l_property = GetType().GetProperty(p_propertyName)
                ?? throw new BaseException($"Property {p_propertyName} not found on {GetType()}.");
            return l_property.GetValue(this);
        }

        /// <summary>Keeps the first value a property had, so repeated changes keep the original.</summary>
        protected void SaveOriginalPropertyValue(string p_propertyName) {
            if (!OriginalPropertyValues.ContainsKey(p_propertyName)) {
                OriginalPropertyValues[p_propertyName] = GetPropertyValue(p_propertyName);
            }
        }

        protected void NotifyPropertyChanged(string p_propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p_propertyName));
        }

        /// <summary>Keeps a snapshot of the values and flags under the name given.</summary>
        public void SaveState(string p_stateName) {
            BaseClass l_state = (BaseClass)MemberwiseClone();
            l_state.m_originalPropertyValues = new Dictionary<string, object>(OriginalPropertyValues);
            lock (this) {
                (m_savedStates ??= new Dictionary<string, BaseClass>())[p_stateName] = l_state;
            }
        }

        /// <summary>Puts back the snapshot saved under the name given, if there is one.</summary>
        public void RestoreState(string p_stateName) {
            BaseClass l_state;
            lock (this) {
                if (m_savedStates == null || !m_savedStates.Remove(p_stateName, out l_state)) {
                    return;
                }
            }
            ObjectLocked = false;
            Assign(l_state, true);
            foreach (KeyValuePair<string, object> l_pair in l_state.OriginalPropertyValues) {
                OriginalPropertyValues[l_pair.Key] = l_pair.Value;
            }
            Modified = l_state.Modified;
            ChildrenModified = l_state.ChildrenModified;
            ObjectLocked = l_state.ObjectLocked;
        }

        #endregion
    }

    /// <summary>
    /// The outcome of a call: a code below 0 is an error, above 0 a warning, 0 success.
    /// </summary>
    public class BaseResult
    {
        public enum ResultTypes { Success, Warning, Error }

        public BaseResult(int p_resultCode, string p_message, object p_data = null)
            : this("", p_resultCode, p_message, p_data) {
        }

        public BaseResult(string p_method, int p_resultCode, string p_message, object p_data = null) {
            Method = p_method;
            ResultCode = p_resultCode;
            Message = p_message;
            Data = p_data;
        }

        public string Method { get; }

        public int ResultCode { get; }

        public string Message { get; }

        public object Data { get; }

        public List<GenericLookupItem> AdditionalData { get; } = new List<GenericLookupItem>();

        public ResultTypes ResultType {
            get { return ResultCode < 0 ? ResultTypes.Error : ResultCode > 0 ? ResultTypes.Warning : ResultTypes.Success; }
        }

        public bool IsError {
            get { return ResultType == ResultTypes.Error; }
        }

        public bool IsWarning {
            get { return ResultType == ResultTypes.Warning; }
        }
    }

    public class BaseErrorMessage
    {
        public BaseErrorMessage(string p_method, string p_message, int p_errorCode = 0) {
            Method = p_method;
            Message = p_message;
            ErrorCode = p_errorCode;
        }

        public string Method { get; }

        public string Message { get; }

        public int ErrorCode { get; }
    }

    public class BaseException : Exception
    {
        public BaseException(string p_message) : base(p_message) {
        }
    }

    /// <summary>JSON by data contract: only [DataMember] properties are written and read.</summary>
    public static class BaseSerializers
    {
        public static string JsonSerialize(object p_item) {
            using MemoryStream l_stream = new MemoryStream();
            new DataContractJsonSerializer(p_item.GetType()).WriteObject(l_stream, p_item);
            return Encoding.UTF8.GetString(l_stream.ToArray());
        }

        public static object JsonDeserialize(string p_json, Type p_type) {
            using MemoryStream l_stream = new MemoryStream(Encoding.UTF8.GetBytes(p_json));
            return new DataContractJsonSerializer(p_type).ReadObject(l_stream);
        }
    }

    /// <summary>
    /// AES-GCM encryption of a string under a key string (hashed to 256 bits); the result is the
    /// nonce, tag and cipher text in base 64. An empty or undecryptable input gives "".
    /// </summary>
    public static class BaseCrypto
    {
        private const int NONCE_SIZE = 12;
        private const int TAG_SIZE = 16;

        public static Task<string> EncryptAESStringAsync(string p_plainText, string p_key) {
            if (string.IsNullOrEmpty(p_plainText)) {
                return Task.FromResult("");
            }
            byte[] l_plain = Encoding.UTF8.GetBytes(p_plainText);
            byte[] l_output = new byte[NONCE_SIZE + TAG_SIZE + l_plain.Length];
            Span<byte> l_nonce = l_output.AsSpan(0, NONCE_SIZE);
            RandomNumberGenerator.Fill(l_nonce);
            using AesGcm l_aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(p_key ?? "")), TAG_SIZE);
            l_aes.Encrypt(l_nonce, l_plain, l_output.AsSpan(NONCE_SIZE + TAG_SIZE), l_output.AsSpan(NONCE_SIZE, TAG_SIZE));
            return Task.FromResult(Convert.ToBase64String(l_output));
        }

        public static Task<string> DecryptAESStringAsync(string p_cipherText, string p_key) {
            try {
                byte[] l_input = Convert.FromBase64String(p_cipherText ?? "");
                if (l_input.Length <= NONCE_SIZE + TAG_SIZE) {
                    return Task.FromResult("");
                }
                byte[] l_plain = new byte[l_input.Length - NONCE_SIZE - TAG_SIZE];
                using AesGcm l_aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(p_key ?? "")), TAG_SIZE);
                l_aes.Decrypt(l_input.AsSpan(0, NONCE_SIZE), l_input.AsSpan(NONCE_SIZE + TAG_SIZE), l_input.AsSpan(NONCE_SIZE, TAG_SIZE), l_plain);
                return Task.FromResult(Encoding.UTF8.GetString(l_plain));
            } catch (Exception l_ex) when (l_ex is FormatException || l_ex is CryptographicException) {
                return Task.FromResult("");
            }
        }
    }
}

namespace Warp10.Framework.BaseObjects.Attributes
{
    /// <summary>Marks the property that holds the table's identity column.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IdentityColumnPropertyAttribute : Attribute
    {
    }
}

namespace Warp10.Framework.Validation
{
    public sealed class BaseErrorMessageCollection : List<BaseObjects.BaseErrorMessage>
    {
    }
}

namespace Warp10.Framework.Common.Lookup
{
    public sealed class GenericLookupItem
    {
        public string ItemText { get; set; } = "";

        public string ItemValue { get; set; } = "";
    }
}
