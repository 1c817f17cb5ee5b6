/// <summary>
/// Declares one method, OnObjectSpawn, taking no arguments and returning nothing.
/// </summary>
public interface iPooledObject
{
    void OnObjectSpawn();
}
