/// <summary>
/// Declares one method, Hurt, which takes an integer damage amount.
/// </summary>
public interface IDamageable
{
    void Hurt(int damage);
}
