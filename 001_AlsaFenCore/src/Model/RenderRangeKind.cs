namespace AlsaFen.Core.Model;

/// <summary>What span of the arrangement a render covers. Project is every clip; Loop is the marker range;
/// Custom is drawn by hand; Section is one captioned range.</summary>
public enum RenderRangeKind { Project, Loop, Custom, Section }
