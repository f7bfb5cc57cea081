/*
 * Keeps a login session and a selected order number in memory and mirrors them to a JSON
 * preferences file under the local application data folder. The constructor creates that folder
 * and loads any saved values. Each setter trims its input, turns null into empty, then rewrites
 * the whole file. Read and write failures are swallowed, so the session simply stays empty or
 * unsaved.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ValmeTo.Windows.Services;

public sealed class SessionStore
{
    private readonly string _path;

    public string Token { get; private set; } = "";
    public string StoreToken { get; private set; } = "";
    public string Email { get; private set; } = "";
    public string SelectedOrderNo { get; private set; } = "";

    /// <summary>
    /// Falls back to Token when StoreToken is blank or whitespace; for example, a StoreToken of " "
    /// yields Token.
    /// </summary>
    public string EffectiveStoreToken => string.IsNullOrWhiteSpace(StoreToken) ? Token : StoreToken;
    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(Token);

    public SessionStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeTo");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "preferences.json");
        Load();
    }

    public void SetAuth(string token, string storeToken, string email)
    {
        Token = token?.Trim() ?? "";
        StoreToken = storeToken?.Trim() ?? "";
        Email = email?.Trim() ?? "";
        Save();
    }

    public void SelectOrder(string orderNo)
    {
        SelectedOrderNo = orderNo?.Trim() ?? "";
        Save();
    }

    public void ClearAuth()
    {
        Token = "";
        StoreToken = "";
        Email = "";
        // Clearing auth also resets the selected order, so nothing from the old login survives in
        // the file.
        SelectedOrderNo = "";
        Save();
    }

    private void Load()
    {
        try
        {
            // A missing file leaves every property at its empty default.
            if (!File.Exists(_path)) return;
            var p = JsonSerializer.Deserialize<Prefs>(File.ReadAllText(_path));
            if (p == null) return;
            Token = p.Token ?? "";
            StoreToken = p.StoreToken ?? "";
            Email = p.Email ?? "";
            SelectedOrderNo = p.SelectedOrderNo ?? "";
        }
        catch { }
    }

    private void Save()
    {
        try
        {
            // Prefs is a flat copy, so the file holds exactly these four values.
            var p = new Prefs { Token = Token, StoreToken = StoreToken, Email = Email, SelectedOrderNo = SelectedOrderNo };
            File.WriteAllText(_path, JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private sealed class Prefs
    {
        public string Token { get; set; } = "";
        public string StoreToken { get; set; } = "";
        public string Email { get; set; } = "";
        public string SelectedOrderNo { get; set; } = "";
    }
}
