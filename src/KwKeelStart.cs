using UnityEngine;

namespace Broadside;

//Where a new keel would stand and what it would be built as
public sealed class KwKeelStart
{
  public KwKeelStart(KwSite site, KwKeelSpec spec, string title, bool exact = false)
  {
    Site = site;
    Spec = spec;
    Title = title;
    Exact = exact;
  }

  public KwSite Site { get; }

  public KwKeelSpec Spec { get; }
  public string Title { get; }

  public bool Exact { get; }
}
