using System.Security.Cryptography;
using System.Text;
namespace FennoVo;

/// <summary>
/// Senha efêmera da máquina: um código numérico de nove dígitos. Fica apenas
/// em memória e é substituída a cada rotação.
/// </summary>
sealed class SessionPassword
{
    public string Code { get; private set; } = "";
    /// <summary>
    /// A new instance starts with a code already set, never empty.
    /// </summary>
    public SessionPassword() => Rotate();
    public void Rotate()
    {
        string candidate;
        // Repeats when the draw matches the current code, so a rotation always changes the code.
        do { candidate = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString(); } while (candidate == Code);
        Code = candidate;
    }
    public bool Verify(string supplied)
    {
        // Testa somente a senha atualmente exibida. A anterior é descartada
        // de forma não recuperável pela substituição do campo.
        return CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(Encoding.UTF8.GetBytes(supplied)),
            SHA256.HashData(Encoding.UTF8.GetBytes(Code)));
    }
}
