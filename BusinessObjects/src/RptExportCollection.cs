namespace BusinessObjects;

using System;
using System.Collections.Generic;

/// <summary>
/// The RptExport records that a repository load returns, in the order the database gave them.
/// </summary>
[Serializable]
public sealed class RptExportCollection : List<RptExport> {

  #region Constructors

  public RptExportCollection() {
  }

  #endregion

}
