/// <summary>
/// Statue variant that adds no behaviour of its own.
/// </summary>
public class StatueOfMoney : Statue
{
}
