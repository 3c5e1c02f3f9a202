/*
 * Plain data holders for a sync snapshot: a snapshot carries a list of records, and a conflict
 * pairs a record key and field with local and remote values.
 */
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>
    /// The constructor creates both dictionaries empty, so they start non-null.
    /// </summary>
    public sealed class W2500Record { public string Key{get;set;} public string Collection{get;set;} public string Element{get;set;} public bool Deleted{get;set;} public Dictionary<string,string> Fields{get;set;} public Dictionary<string,long> Clock{get;set;} public W2500Record(){Fields=new Dictionary<string,string>();Clock=new Dictionary<string,long>();} }
    /// <summary>
    /// Contract defaults to a fixed identifier and Records to an empty list.
    /// </summary>
    public sealed class W2500Snapshot { public string Contract{get;set;} public string Group{get;set;} public string Device{get;set;} public string SnapshotId{get;set;} public List<W2500Record> Records{get;set;} public string Sha256{get;set;} public W2500Snapshot(){Contract="W-ORDNER-SYNC-1";Records=new List<W2500Record>();} }
    /// <summary>
    /// ToString shows only key and field, not the two values.
    /// </summary>
    public sealed class W2500Conflict { public string RecordKey; public string Field; public string Local; public string Remote; public override string ToString(){return RecordKey+" / "+Field;} }
}
