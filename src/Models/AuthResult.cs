/*
 * Immutable record holding a token, a store token and an email together.
 */
namespace ValmeTo.Windows.Models;

public sealed record AuthResult(string Token, string StoreToken, string Email);
