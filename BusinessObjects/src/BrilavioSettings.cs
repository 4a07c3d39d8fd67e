namespace BusinessObjects;

using System;
using System.Runtime.Serialization;
using Warp10.Framework.BaseObjects;

[Serializable]
[DataContract]
public sealed class BrilavioSettings : BaseClass, ICloneable {   // A BaseClass is required to use LINQ in the BaseGenericCollection.

  #region Constructors

  public BrilavioSettings() {
  }

  #endregion

  #region Serialization

  [OnDeserialized ()]
  private void SetValuesOnDeserialized(StreamingContext p_context) {
    // This method is called after the object is deserialized.  If will be automatically called by .NET.  Calculations can then happen at property level if necessary.
  }

  #endregion

  #region Properties

  protected System.String m_sqlServer = "";

  protected System.String m_databaseName = "";

  protected System.String m_sqlUser = "";

  protected System.String m_sqlPassword = "";

  protected System.String m_testPath = "";



  #region BusinessObject Specific Properties

  /// <summary>
  /// When ObjectLocked is set, writes to Modified are ignored, so locked changes never mark the
  /// object dirty.
  /// </summary>
  [System.Runtime.Serialization.DataMember]
  public override bool Modified {
    get {
      return base.Modified;
    }
    set {
      if (ObjectLocked == true) {
        return;
      }
      base.Modified = value;
    }
  }

  // We place a [DataMember] attribute on all settable properties. Both the getter and setter are used
  //  when serializing and de-serializing an object.  We don't have any children classes
  [System.Runtime.Serialization.DataMember]
  public override bool ChildrenModified {
    get {
      return false;
    }
    set {
      if (ObjectLocked == true) {
        return;
      }
    }
  }


  [System.Runtime.Serialization.DataMember]
  public override bool AnyModified {
    get {
      if (base.Modified == true || ChildrenModified == true) {
        return true;
      }
      return false;
    }
    set {
      if (ObjectLocked == true) {
        return;
      }
      base.Modified = value;
      ChildrenModified = value;
    }
  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  public System.String SqlServer {
    get { return m_sqlServer; }
    set {
      if (value == m_sqlServer) {
        return;
      }
      // The original value is saved before the field changes. Identical values return early and
      // record nothing.
      SaveOriginalPropertyValue("SqlServer");
      // null is stored as "", so IsNullOrWhiteSpace in IsValid treats null and empty alike.
      if (value == null) {
        m_sqlServer = "";
      } else {
        m_sqlServer = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("SqlServer");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  public System.String DatabaseName {
    get { return m_databaseName; }
    set {
      if (value == m_databaseName) {
        return;
      }
      SaveOriginalPropertyValue("DatabaseName");
      if (value == null) {
        m_databaseName = "";
      } else {
        m_databaseName = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("DatabaseName");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  public System.String SqlUser {
    get { return m_sqlUser; }
    set {
      if (value == m_sqlUser) {
        return;
      }
      SaveOriginalPropertyValue("SqlUser");
      if (value == null) {
        m_sqlUser = "";
      } else {
        m_sqlUser = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("SqlUser");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  public System.String SqlPassword {
    get { return m_sqlPassword; }
    set {
      if (value == m_sqlPassword) {
        return;
      }
      SaveOriginalPropertyValue("SqlPassword");
      if (value == null) {
        m_sqlPassword = "";
      } else {
        m_sqlPassword = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("SqlPassword");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  public System.String TestPath {
    get { return m_testPath; }
    set {
      if (value == m_testPath) {
        return;
      }
      SaveOriginalPropertyValue("TestPath");
      if (value == null) {
        m_testPath = "";
      } else {
        m_testPath = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("TestPath");
    }

  }


  #endregion

  #endregion

  #region Methods

  public override void Clear() {
    base.Clear();
    // Initialize the properties to their defaults.
    m_sqlServer = "";
    m_databaseName = "";
    m_sqlUser = "";
    m_sqlPassword = "";
    m_testPath = "";
    this.OriginalPropertyValues.Clear();
    NotifyPropertyChanged("Clear");

    // Fields are reset directly, bypassing the setters. This is skipped when the object is locked.
    AnyModified = false;
  }

  public override void Assign(
      BaseClass p_item) {
    Assign(p_item, false);
  }

  public override void Assign(
      BaseClass p_item,
      Boolean p_copyObjectIdentifier) {
    // The item to be assigned is cast as the current object type.
    BrilavioSettings l_item = null;

    // The base copy runs before the type check, so a wrong type throws after base state has
    // already changed.
    base.Assign(p_item, p_copyObjectIdentifier);

    if (p_item is BrilavioSettings == false) {
      throw new BaseException($"Invalid type ({p_item}) of object passed to the assign method for type {this.GetType()}.");
    }

    // The item to be assigned is cast as the current object type.
    l_item = (BrilavioSettings)p_item;

    // Assign the values of the passed in object's properties to the current object.
    m_sqlServer = l_item.SqlServer;
    m_databaseName = l_item.DatabaseName;
    m_sqlUser = l_item.SqlUser;
    m_sqlPassword = l_item.SqlPassword;
    m_testPath = l_item.TestPath;
    this.OriginalPropertyValues.Clear();

    AnyModified = false;
  }

  public override void MakeNew() {
    base.MakeNew();
    this.Modified = true;
    this.OriginalPropertyValues.Clear();
    NotifyPropertyChanged();
  }

  public override System.Object Clone() {
    BrilavioSettings l_item = new BrilavioSettings();
    l_item.Assign(this);
    return l_item;
  }

  public override bool IsNew() {
    return false;
  }

  public override bool IsValid() {
    bool l_result = true;
    String l_method = GetObjectIdentifier();
    Errors.Clear();

    if (String.IsNullOrWhiteSpace(m_sqlServer) == true) {
      Errors.Add(new BaseErrorMessage(l_method, "Invalid SqlServer"));
      l_result = false;
    }
    if (String.IsNullOrWhiteSpace(m_databaseName) == true) {
      Errors.Add(new BaseErrorMessage(l_method, "Invalid Database Name"));
      l_result = false;
    }
    if (String.IsNullOrWhiteSpace(m_sqlUser) == true) {
      Errors.Add(new BaseErrorMessage(l_method, "Invalid Sql User"));
      l_result = false;
    }
    if (String.IsNullOrWhiteSpace(m_sqlPassword) == true) {
      Errors.Add(new BaseErrorMessage(l_method, "Invalid Sql Password"));
      l_result = false;
    }

    return l_result;
  }

  // This BaseObject has no child classes.
  public override Boolean AllChildrenLoaded() {
    return true;
  }

  // Locking an object prevents setting the Modified flag when properties are set.
  public override void LockObject() {
    ObjectLocked = true;
  }

  public override void UnlockObject() {
    ObjectLocked = false;
  }

  /// <summary>
  /// Always returns false, whatever is passed.
  /// </summary>
  public bool IsDuplicate(
      BrilavioSettings p_item) {
    if (p_item == null) {
      return false;
    }

    return false;
  }

  /// <summary>
  /// Every named property must match; an empty list returns true. A null p_item throws, unlike the
  /// one-argument overload.
  /// </summary>
  public bool IsDuplicate(
      BrilavioSettings p_item,
      String[] p_propertiesToCompare) {
    int l_match = 0;

    if (p_item == null) {
      throw new BaseException("Passed in object is null.");
    }

    foreach (String l_property in p_propertiesToCompare) {
      if (Object.Equals(GetPropertyValue(l_property), p_item.GetPropertyValue(l_property))) {
        l_match += 1;
      }
    }

    if (l_match == p_propertiesToCompare.Length) {
      return true;
    }
    return false;
  }

  #region CountsUpdates

  public override void UpdateChildCounts(
      Boolean p_zeroCountsOut) {
  }


  #endregion

  #endregion

}
