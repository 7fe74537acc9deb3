/*
 * Bundles a render job with its project, export options and outputs.
 */
using AlsaFen.Core.Model;
namespace AlsaFen.Core;
public sealed record RenderPlan(RenderJob Job, Project Project, AudioExportOptions Options, IReadOnlyList<RenderOutput> Outputs);
