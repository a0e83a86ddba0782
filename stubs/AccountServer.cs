// 替身（stand-in）：账号 / 授权 / 订单服务器。真正的服务器在这里连不上，这个小服务只回应 Program.cs 发出的那几种请求。
// 用法：mono AccountServer.exe 端口 [存档文件]   （只听 127.0.0.1；账号与令牌在内存里，给了存档文件就逐行记下，重启后读回）
// 它真的注册、登录、认令牌，但从不发放授权：授权行的状态永远是 "unpaid"；按设备查订单永远查不到已支付的订单。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

static class AccountServer
{
    static readonly Dictionary<string, string> Passwords = new Dictionary<string, string>();   // 账号 → 密码的 SHA-256
    static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();      // 令牌 → 账号

    static string Store;

    static void Main(string[] args)
    {
        if (args.Length > 1 && File.Exists(Store = args[1]))
            foreach (string line in File.ReadAllLines(Store))
            {
                string[] f = line.Split('\t');
                (f[0] == "A" ? Passwords : Tokens)[f[1]] = f[2];
            }
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        http.Start();
        Console.WriteLine("account stand-in on 127.0.0.1:" + args[0]);
        while (true)
        {
            HttpListenerContext c = http.GetContext();
            string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string type = "application/json; charset=utf-8", reply;
            try { reply = Answer(c.Request.Url.AbsolutePath, c.Request.QueryString, body, ref type); }
            catch (Exception e) { reply = Fail("服务器错误：" + e.Message); }
            byte[] b = Encoding.UTF8.GetBytes(reply);
            c.Response.ContentType = type;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }

    static string Answer(string path, System.Collections.Specialized.NameValueCollection q, string body, ref string type)
    {
        string account = Str(body, "account"), password = Str(body, "password");
        if (path.EndsWith("/api/accounts/register"))
        {
            if (account.Length == 0 || password.Length == 0) return Fail("账号和密码不能为空");
            if (Passwords.ContainsKey(account)) return Fail("账号已存在");
            Keep(Passwords, "A", account, Hash(password));
            return "{\"ok\":true}";
        }
        if (path.EndsWith("/api/accounts/login"))
        {
            string h;
            if (!Passwords.TryGetValue(account, out h) || h != Hash(password)) return Fail("账号或密码错误");
            string token = Guid.NewGuid().ToString("N");
            Keep(Tokens, "T", token, account);
            return "{\"ok\":true,\"account\":\"" + Esc(account) + "\",\"token\":\"" + token + "\"," + Entitlements() + "}";
        }
        if (path.EndsWith("/api/accounts/me"))
        {
            string who;
            if (!Tokens.TryGetValue(q["token"] ?? "", out who)) return Fail("登录已失效，请重新登录");
            return "{\"ok\":true,\"account\":\"" + Esc(who) + "\"," + Entitlements() + "}";
        }
        if (path.EndsWith("/api/orders/by_device")) return Fail("没有这台设备的已支付订单");
        if (path.EndsWith("/pub/reset.html"))
        {
            type = "text/html; charset=utf-8";
            return "<!doctype html><meta charset=\"utf-8\"><title>重设口令</title><p>重设口令请联系客服，提供账号与本机注册码。</p>";
        }
        return Fail("没有这个接口：" + path);
    }

    static void Keep(Dictionary<string, string> map, string kind, string key, string value)
    {
        map[key] = value;
        if (Store != null) File.AppendAllText(Store, kind + "\t" + key + "\t" + value + "\n");
    }

    // 授权行：本品 sku，状态永远是未支付
    static string Entitlements()
    {
        return "\"entitlements\":[{\"sku\":\"pdfbox\",\"status\":\"unpaid\",\"source\":\"stand-in\",\"expire\":\"\",\"license\":\"\"}]";
    }

    static string Fail(string msg) { return "{\"ok\":false,\"msg\":\"" + Esc(msg) + "\"}"; }

    static string Esc(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\""); }

    static string Hash(string s)
    {
        using (SHA256 h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(s)));
    }

    // 请求体是平铺的 JSON：取出 "name":"值"，认 \" 与 \\ 转义
    static string Str(string json, string name)
    {
        string key = "\"" + name + "\":\"";
        int i = json.IndexOf(key, StringComparison.Ordinal);
        if (i < 0) return "";
        var sb = new StringBuilder();
        for (i += key.Length; i < json.Length && json[i] != '"'; i++)
        {
            if (json[i] == '\\' && i + 1 < json.Length) i++;
            sb.Append(json[i]);
        }
        return sb.ToString();
    }
}
