/*
 * Describes one migration step; because Apply moves the documents up exactly one version, a chain
 * needs one step for each version gap.
 */
namespace Lyra.Core.Storage;

/// <summary>A step of the data migration chain (schema A → B).</summary>
public interface IDataMigration
{
    /// <summary>Schema version this migration starts from.</summary>
    int FromVersion { get; }

    string Description { get; }

    /// <summary>Transforms the documents from version <c>FromVersion</c> to <c>FromVersion + 1</c>.</summary>
    void Apply(MigrationDocuments documents);
}
