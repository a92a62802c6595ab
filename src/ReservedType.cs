/// <summary>
/// Has no members beyond its empty constructor.
/// </summary>
public sealed class ReservedType {
    public ReservedType() {
    }
}
