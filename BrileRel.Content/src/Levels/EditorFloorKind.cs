namespace BrileRel.Content.Levels;
//tile shade the editor paints
public enum EditorFloorKind {
    /// <summary>
    /// Outside is value 0, so it is the default kind.
    /// </summary>
    Outside,
    Road,
    Hospital,
}
