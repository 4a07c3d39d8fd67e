/*
 * Holds one export record as a change-tracked business object. Each public property setter ignores
 * an unchanged value, records the prior value, turns null strings into empty ones, marks the
 * object Modified unless it is locked, and raises a change notification. Clear, Assign and MakeNew
 * write the backing fields directly, bypassing that tracking, then wipe OriginalPropertyValues and
 * set the modified flags themselves. IsNew treats an exportId of 0 as unsaved, and MakeNew resets
 * it to 0. IsValid gathers every date and length problem into Errors before returning.
 */
namespace BusinessObjects;

using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Runtime.Serialization;
using Warp10.Framework.BaseObjects;
using Warp10.Framework.BaseObjects.Attributes;

/// <summary>
/// Sealed, so the overrides below are final. The debugger display shows the two owner values, the
/// identity value and the Modified flag, which helps tell instances apart while stepping.
/// </summary>
[Serializable]
[DataContract]
[DebuggerDisplay("ownerType = {ownerType}, ownerId = {ownerId}, exportId = {exportId}, Modified = {Modified}")]
public sealed class RptExport : BaseClass, ICloneable {   // A BaseClass is required to use LINQ in the BaseGenericCollection.

  #region Constructors


  public RptExport() {
  }

  #endregion

  #region Serialization

  [OnDeserialized ()]
  private void SetValuesOnDeserialized(StreamingContext p_context) {
    // This method is called after the object is deserialized.  If will be automatically called by .NET.  Calculations can then happen at property level if necessary.
  }

  #endregion

  #region Collections

  #endregion

  #region Parent Properties

  #endregion

  #region Properties

  /// <summary>
  /// String fields start as empty, which is the same value the setters store when given null.
  /// </summary>
  protected System.String m_ownerType = "";

  protected System.Int32 m_ownerId = 0;

  protected System.Int32 m_exportId = 0;

  protected System.String m_sourceSQL = "";

  protected System.String m_linkType = "";

  protected System.Int32 m_linkId = 0;

  /// <summary>
  /// DateTime.MinValue is the unset marker for every date field. IsValid exempts it from the date
  /// floor, and the Local properties pass it through unconverted.
  /// </summary>
  protected DateTime m_createTime = DateTime.MinValue;

  protected System.String m_status = "";

  protected DateTime m_statusTime = DateTime.MinValue;

  protected System.String m_statusEx = "";

  protected System.Int32 m_totalProcessingTime = 0;

  protected System.String m_fileName = "";

  protected System.String m_fileFormat = "";

  protected System.String m_xlsxUseMultipleWorksheetsIfNecessary = "";

  protected System.Int32 m_fileSize = 0;

  protected System.String m_fileSizeUnit = "";

  protected DateTime m_utcLocked = DateTime.MinValue;

  protected System.String m_lockedBy = "";

  protected DateTime m_utcTimestamp = DateTime.MinValue;



  #region BusinessObject Specific Properties

  /// <summary>
  /// While ObjectLocked is true, every set is dropped, including a set to false. Reads are never
  /// blocked.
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
    // With no children this getter always returns false, so AnyModified reduces to base.Modified.
    // The setter stores nothing, whether the object is locked or not.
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
    // Clear and Assign use this setter to reset tracking. On a locked object the reset is skipped
    // and the previous flag stays.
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
  [System.ComponentModel.DataAnnotations.Display(Name = "owner Type", Description = "The owner Type of the Rpt Export.")]
  [System.ComponentModel.DataAnnotations.StringLength(3)]
  public System.String ownerType {
    get { return m_ownerType; }
    set {
      if (value == m_ownerType) {
        return;
      }
      // This runs while m_ownerType still holds the old value, so the prior value is what gets
      // recorded. A set to an equal value has already returned above, so a no-op set records
      // nothing.
      SaveOriginalPropertyValue("ownerType");
      // Null is stored as empty, so IsValid can read Length without a null check. The equality
      // test above compares the raw value, so setting null over an empty string still records an
      // original and marks the object Modified.
      if (value == null) {
        m_ownerType = "";
      } else {
        m_ownerType = value;
      }

      // When the object is locked, the value still changes and the notification below still fires.
      // Only the Modified flag is left alone.
      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("ownerType");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "owner Id", Description = "The owner Id of the Rpt Export.")]
  public System.Int32 ownerId {
    get { return m_ownerId; }
    set {
      if (value == m_ownerId) {
        return;
      }
      // Integer setters have no null step and no range check, so any Int32 is stored, including
      // negative values.
      SaveOriginalPropertyValue("ownerId");
      m_ownerId = value;

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("ownerId");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "export Id", Description = "The export Id of the Rpt Export.")]
  [IdentityColumnProperty()]
  public System.Int32 exportId {
    get { return m_exportId; }
    set {
      if (value == m_exportId) {
        return;
      }
      // This is the identity value. IsNew tests it for 0, and MakeNew sets the field to 0
      // directly, bypassing this setter.
      SaveOriginalPropertyValue("exportId");
      m_exportId = value;

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("exportId");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "source SQL", Description = "The source SQL of the Rpt Export.")]
  public System.String sourceSQL {
    get { return m_sourceSQL; }
    set {
      if (value == m_sourceSQL) {
        return;
      }
      SaveOriginalPropertyValue("sourceSQL");
      if (value == null) {
        m_sourceSQL = "";
      } else {
        m_sourceSQL = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("sourceSQL");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "link Type", Description = "The link Type of the Rpt Export.")]
  [System.ComponentModel.DataAnnotations.StringLength(3)]
  public System.String linkType {
    get { return m_linkType; }
    set {
      if (value == m_linkType) {
        return;
      }
      SaveOriginalPropertyValue("linkType");
      if (value == null) {
        m_linkType = "";
      } else {
        m_linkType = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("linkType");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "link Id", Description = "The link Id of the Rpt Export.")]
  public System.Int32 linkId {
    get { return m_linkId; }
    set {
      if (value == m_linkId) {
        return;
      }
      SaveOriginalPropertyValue("linkId");
      m_linkId = value;

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("linkId");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "create Time", Description = "The create Time of the Rpt Export.")]
  public DateTime createTime {
    get { return m_createTime; }
    set {
      if (value == m_createTime) {
        return;
      }
      // No range check happens here. A date before the floor used in IsValid is stored and only
      // reported when IsValid runs.
      SaveOriginalPropertyValue("createTime");
      m_createTime = value;

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("createTime");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "status", Description = "The status of the Rpt Export.")]
  [System.ComponentModel.DataAnnotations.StringLength(1)]
  public System.String status {
    get { return m_status; }
    set {
      if (value == m_status) {
        return;
      }
      SaveOriginalPropertyValue("status");
      if (value == null) {
        m_status = "";
      } else {
        m_status = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("status");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "status Time", Description = "The status Time of the Rpt Export.")]
  public DateTime statusTime {
    get { return m_statusTime; }
    set {
      if (value == m_statusTime) {
        return;
      }
      SaveOriginalPropertyValue("statusTime");
      m_statusTime = value;

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("statusTime");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "status Ex", Description = "The status Ex of the Rpt Export.")]
  public System.String statusEx {
    get { return m_statusEx; }
    set {
      if (value == m_statusEx) {
        return;
      }
      SaveOriginalPropertyValue("statusEx");
      if (value == null) {
        m_statusEx = "";
      } else {
        m_statusEx = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("statusEx");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "Total Processing Time", Description = "The Total Processing Time of the _RPT_Exports.")]
  public System.Int32 TotalProcessingTime {
    get { return m_totalProcessingTime; }
    set {
      if (value == m_totalProcessingTime) {
        return;
      }
      SaveOriginalPropertyValue("TotalProcessingTime");
      m_totalProcessingTime = value;

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("TotalProcessingTime");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "file Name", Description = "The file Name of the Rpt Export.")]
  public System.String fileName {
    get { return m_fileName; }
    set {
      if (value == m_fileName) {
        return;
      }
      SaveOriginalPropertyValue("fileName");
      if (value == null) {
        m_fileName = "";
      } else {
        m_fileName = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("fileName");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "file Format", Description = "The file Format of the Rpt Export.")]
  [System.ComponentModel.DataAnnotations.StringLength(5)]
  public System.String fileFormat {
    get { return m_fileFormat; }
    set {
      if (value == m_fileFormat) {
        return;
      }
      SaveOriginalPropertyValue("fileFormat");
      if (value == null) {
        m_fileFormat = "";
      } else {
        m_fileFormat = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("fileFormat");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "Xlsx Use Multiple Worksheets If Necessary", Description = "The Xlsx Use Multiple Worksheets If Necessary of the _RPT_Exports.")]
  [System.ComponentModel.DataAnnotations.StringLength(1)]
  public System.String XlsxUseMultipleWorksheetsIfNecessary {
    get { return m_xlsxUseMultipleWorksheetsIfNecessary; }
    set {
      if (value == m_xlsxUseMultipleWorksheetsIfNecessary) {
        return;
      }
      SaveOriginalPropertyValue("XlsxUseMultipleWorksheetsIfNecessary");
      if (value == null) {
        m_xlsxUseMultipleWorksheetsIfNecessary = "";
      } else {
        m_xlsxUseMultipleWorksheetsIfNecessary = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("XlsxUseMultipleWorksheetsIfNecessary");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "file Size", Description = "The file Size of the Rpt Export.")]
  public System.Int32 fileSize {
    get { return m_fileSize; }
    set {
      if (value == m_fileSize) {
        return;
      }
      SaveOriginalPropertyValue("fileSize");
      m_fileSize = value;

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("fileSize");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "file Size Unit", Description = "The file Size Unit of the Rpt Export.")]
  [System.ComponentModel.DataAnnotations.StringLength(1)]
  public System.String fileSizeUnit {
    get { return m_fileSizeUnit; }
    set {
      if (value == m_fileSizeUnit) {
        return;
      }
      SaveOriginalPropertyValue("fileSizeUnit");
      if (value == null) {
        m_fileSizeUnit = "";
      } else {
        m_fileSizeUnit = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("fileSizeUnit");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "Utc Locked", Description = "The Utc Locked of the Rpt Export.")]
  public DateTime UtcLocked {
    get { return m_utcLocked; }
    set {
      if (value == m_utcLocked) {
        return;
      }
      SaveOriginalPropertyValue("UtcLocked");
      m_utcLocked = value;

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("UtcLocked");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "Locked By", Description = "The Locked By of the Rpt Export.")]
  [System.ComponentModel.DataAnnotations.StringLength(100)]
  public System.String LockedBy {
    get { return m_lockedBy; }
    set {
      if (value == m_lockedBy) {
        return;
      }
      SaveOriginalPropertyValue("LockedBy");
      if (value == null) {
        m_lockedBy = "";
      } else {
        m_lockedBy = value;
      }

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("LockedBy");
    }

  }

  // Store the original value before setting the new value.
  [System.Runtime.Serialization.DataMember]
  [System.ComponentModel.DataAnnotations.Display(Name = "Utc Timestamp", Description = "The Utc Timestamp of the Rpt Export.")]
  public DateTime UtcTimestamp {
    get { return m_utcTimestamp; }
    set {
      if (value == m_utcTimestamp) {
        return;
      }
      SaveOriginalPropertyValue("UtcTimestamp");
      m_utcTimestamp = value;

      if (ObjectLocked == false) {
        Modified = true;
      }
      NotifyPropertyChanged("UtcTimestamp");
    }

  }
  #endregion

  #region Extra Parent Properties

  #endregion

  #region Extra Child Properties

  #endregion

  #region Extra Properties

  /// <summary>
  /// MinValue is returned as it is, so the unset marker survives instead of being shifted by
  /// ToLocalTime into an ordinary-looking time.
  /// </summary>
  public DateTime UtcLockedLocal {
    get {
      if (UtcLocked == DateTime.MinValue) {
        return UtcLocked;
      } else {
        return UtcLocked.ToLocalTime();
      }
    }
    // The value is converted back with ToUniversalTime, which treats an Unspecified Kind as local;
    // for example, 10:00 local in a UTC+2 zone is stored as 08:00. Modified is set even when
    // UtcLocked returned early on an equal value, though the Modified override still ignores it
    // while the object is locked.
    set {
      if (value == DateTime.MinValue) {
        UtcLocked = value;
      } else {
        UtcLocked = value.ToUniversalTime();
      }
      Modified = true;
      NotifyPropertyChanged("UtcLockedLocal");
    }
  }

  /// <summary>
  /// Follows the same MinValue and conversion rules as UtcLockedLocal, applied to UtcTimestamp.
  /// </summary>
  public DateTime UtcTimestampLocal {
    get {
      if (UtcTimestamp == DateTime.MinValue) {
        return UtcTimestamp;
      } else {
        return UtcTimestamp.ToLocalTime();
      }
    }
    set {
      if (value == DateTime.MinValue) {
        UtcTimestamp = value;
      } else {
        UtcTimestamp = value.ToUniversalTime();
      }
      Modified = true;
      NotifyPropertyChanged("UtcTimestampLocal");
    }
  }
  #endregion

  #endregion

  #region Methods

  /// <summary>
  /// Fields are written directly instead of through the setters, so no original values are recorded
  /// and no per-property notifications fire. A single "Clear" notification follows instead.
  /// </summary>
  public override void Clear() {
    base.Clear();
    // Initialize the properties to their defaults.
    m_ownerType = "";
    m_ownerId = 0;
    m_exportId = 0;
    m_sourceSQL = "";
    m_linkType = "";
    m_linkId = 0;
    m_createTime = DateTime.MinValue;
    m_status = "";
    m_statusTime = DateTime.MinValue;
    m_statusEx = "";
    m_totalProcessingTime = 0;
    m_fileName = "";
    m_fileFormat = "";
    m_xlsxUseMultipleWorksheetsIfNecessary = "";
    m_fileSize = 0;
    m_fileSizeUnit = "";
    m_utcLocked = DateTime.MinValue;
    m_lockedBy = "";
    m_utcTimestamp = DateTime.MinValue;
    // Originals recorded before the reset would otherwise describe values that no longer exist on
    // the object.
    this.OriginalPropertyValues.Clear();
    NotifyPropertyChanged("Clear");

    // This is done last so that the object is not left flagged after the resets. On a locked
    // object the call is ignored.
    AnyModified = false;
  }

  public override void Assign(
      BaseClass p_item) {
    // The default passes false. Only base.Assign sees this flag.
    Assign(p_item, false);
  }

  public override void Assign(
      BaseClass p_item,
      Boolean p_copyObjectIdentifier) {
    // The item to be assigned is cast as the current object type.
    RptExport l_item = null;

    // base.Assign runs before the type check, so an argument of the wrong type raises
    // BaseException only after the base part has been assigned.
    base.Assign(p_item, p_copyObjectIdentifier);

    if (p_item is RptExport == false) {
      throw new BaseException($"Invalid type ({p_item}) of object passed to the assign method for type {this.GetType()}.");
    }

    // The item to be assigned is cast as the current object type.
    l_item = (RptExport)p_item;

    // Assign the values of the passed in object's properties to the current object.
    m_ownerType = l_item.ownerType;
    m_ownerId = l_item.ownerId;
    // exportId is copied whatever p_copyObjectIdentifier says, so the copy gets the source's
    // identity value and the same IsNew result.
    m_exportId = l_item.exportId;
    m_sourceSQL = l_item.sourceSQL;
    m_linkType = l_item.linkType;
    m_linkId = l_item.linkId;
    m_createTime = l_item.createTime;
    m_status = l_item.status;
    m_statusTime = l_item.statusTime;
    m_statusEx = l_item.statusEx;
    m_totalProcessingTime = l_item.TotalProcessingTime;
    m_fileName = l_item.fileName;
    m_fileFormat = l_item.fileFormat;
    m_xlsxUseMultipleWorksheetsIfNecessary = l_item.XlsxUseMultipleWorksheetsIfNecessary;
    m_fileSize = l_item.fileSize;
    m_fileSizeUnit = l_item.fileSizeUnit;
    m_utcLocked = l_item.UtcLocked;
    m_lockedBy = l_item.LockedBy;
    m_utcTimestamp = l_item.UtcTimestamp;
    // The copy starts with no originals and, unless locked, not modified. On a locked object the
    // flags stay as they were.
    this.OriginalPropertyValues.Clear();

    AnyModified = false;
  }

  public override void MakeNew() {
    base.MakeNew();
    // Zeroing the identity makes IsNew return true. All other fields keep their values and no
    // original is recorded for this change.
    m_exportId = 0;
    // The object is flagged as modified so that the kept values count as pending changes. The
    // notification that follows carries no property name.
    this.Modified = true;
    this.OriginalPropertyValues.Clear();
    NotifyPropertyChanged();
  }

  public override System.Object Clone() {
    // Goes through the one-argument Assign, so base.Assign receives false for copying the
    // identifier. exportId and every other field are still copied, and the clone starts
    // unmodified.
    RptExport l_item = new RptExport();
    l_item.Assign(this);
    return l_item;
  }

  public override bool IsNew() {
    // 0 means not yet stored. Any other value, negative included, counts as existing.
    if (exportId == 0) {
      return true;
    }
    return false;
  }

  public override bool IsValid() {
    bool l_result = true;
    String l_method = GetObjectIdentifier();
    // Errors is emptied first so that it holds only this call's problems. Every check below runs,
    // so several messages can build up in one call.
    Errors.Clear();

    // MinValue is exempt as the unset marker, and any other date earlier than 1/1/1753 is
    // rejected. Example: 1 June 1700 fails, while MinValue and 1 Jan 2000 both pass.
    if (createTime < System.DateTime.Parse("1/1/1753") && createTime != DateTime.MinValue) {
      Errors.Add(new BaseErrorMessage(l_method, "Invalid Date for createTime"));
      l_result = false;
    }
    if (statusTime < System.DateTime.Parse("1/1/1753") && statusTime != DateTime.MinValue) {
      Errors.Add(new BaseErrorMessage(l_method, "Invalid Date for statusTime"));
      l_result = false;
    }
    if (UtcLocked < System.DateTime.Parse("1/1/1753") && UtcLocked != DateTime.MinValue) {
      Errors.Add(new BaseErrorMessage(l_method, "Invalid Date for UtcLocked"));
      l_result = false;
    }
    if (UtcTimestamp < System.DateTime.Parse("1/1/1753") && UtcTimestamp != DateTime.MinValue) {
      Errors.Add(new BaseErrorMessage(l_method, "Invalid Date for UtcTimestamp"));
      l_result = false;
    }
    // The length limits match the StringLength attributes on the properties. The setters accept
    // any length, so an overlong value is stored and reported only here.
    if (ownerType.Length > 3) {
      Errors.Add(new BaseErrorMessage(l_method, "owner Type would be truncated in the database.  Maximum length allowed is 3 characters. (RptExport)", -1));
      l_result = false;
    }
    if (linkType.Length > 3) {
      Errors.Add(new BaseErrorMessage(l_method, "link Type would be truncated in the database.  Maximum length allowed is 3 characters. (RptExport)", -5));
      l_result = false;
    }
    // Example: a status of "AB" has length 2, which is over the limit of 1, so an error is added
    // and the method returns false.
    if (status.Length > 1) {
      Errors.Add(new BaseErrorMessage(l_method, "status would be truncated in the database.  Maximum length allowed is 1 characters. (RptExport)", -8));
      l_result = false;
    }
    if (fileFormat.Length > 5) {
      Errors.Add(new BaseErrorMessage(l_method, "file Format would be truncated in the database.  Maximum length allowed is 5 characters. (RptExport)", -12));
      l_result = false;
    }
    if (XlsxUseMultipleWorksheetsIfNecessary.Length > 1) {
      Errors.Add(new BaseErrorMessage(l_method, "Xlsx Use Multiple Worksheets If Necessary would be truncated in the database.  Maximum length allowed is 1 characters. (RptExport)", -19));
      l_result = false;
    }
    if (fileSizeUnit.Length > 1) {
      Errors.Add(new BaseErrorMessage(l_method, "file Size Unit would be truncated in the database.  Maximum length allowed is 1 characters. (RptExport)", -14));
      l_result = false;
    }
    if (LockedBy.Length > 100) {
      Errors.Add(new BaseErrorMessage(l_method, "Locked By would be truncated in the database.  Maximum length allowed is 100 characters. (RptExport)", -16));
      l_result = false;
    }

    // This is true only if none of the checks above fired.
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
    // Unlocking does not set Modified for changes made while the object was locked. Those changes
    // stay unflagged until something sets Modified.
    ObjectLocked = false;
  }

  public bool IsDuplicate(
      RptExport p_item) {
    // This overload returns false for every argument, null or not, so it never reports a
    // duplicate.
    if (p_item == null) {
      return false;
    }

    return false;
  }

  public bool IsDuplicate(
      RptExport p_item,
      String[] p_propertiesToCompare) {
    int l_match = 0;

    // A null item throws here, unlike the one-argument overload, which returns false.
    if (p_item == null) {
      throw new BaseException("Passed in object is null.");
    }

    // Each named property is read from both objects and compared with the static Object.Equals.
    // Boxed numbers and dates therefore compare by value, and two nulls count as equal.
    foreach (String l_property in p_propertiesToCompare) {
      if (Object.Equals(GetPropertyValue(l_property), p_item.GetPropertyValue(l_property))) {
        l_match += 1;
      }
    }

    // Every name must match. Example: comparing ownerType and ownerId where only ownerType agrees
    // gives 1 match against a length of 2, so the result is false. An empty array gives 0 == 0 and
    // returns true.
    if (l_match == p_propertiesToCompare.Length) {
      return true;
    }
    return false;
  }

  #region CountsUpdates

  /// <summary>
  /// With no child collections there are no counts to update, so the flag has no effect.
  /// </summary>
  public override void UpdateChildCounts(
      Boolean p_zeroCountsOut) {
  }

  #endregion


  #endregion

}
