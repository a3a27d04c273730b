/*
 * Two plain result records for face identity maintenance. One holds counts from a rebuild of
 * assignments, including manual-protected faces, cleared and reassigned faces, and people counts
 * before and after. The other holds counts from a recluster, including cluster totals and manual
 * identity conflicts. Both are settable integers with no computed values or checks.
 */
namespace SyreTo.Core.DataBase;

public sealed class FaceIdentityRebuildSummary
{
    public int TotalFaces { get; set; }
    public int TotalAutomaticFacesConsidered { get; set; }
    public int ManualProtectedFaces { get; set; }
    public int ClearedAssignmentsCount { get; set; }
    public int ReassignedFacesCount { get; set; }
    public int NewPeopleCreated { get; set; }
    public int OrphanUnnamedPeopleDeleted { get; set; }
    public int MatchedToManualAnchorCount { get; set; }
    public int PeopleBefore { get; set; }
    public int PeopleAfter { get; set; }
}

public sealed class FaceIdentityReclusterSummary
{
    public int TotalFacesConsidered { get; set; }
    public int ClusterCount { get; set; }
    public int ReassignedFaces { get; set; }
    public int ManualFacesProtected { get; set; }
    public int ClustersWithManualIdentityConflict { get; set; }
    public int NewPeopleCreated { get; set; }
    public int OrphanUnnamedPeopleDeleted { get; set; }
}
