// Stand-in for the photo service's ClientLogin sign-in: users, tokens and the captcha challenge.
namespace PicasaServer
{
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using Microsoft.AspNetCore.Http;

    public class Account
    {
        public string Id { get; set; }
        public string Password { get; set; }
        public int Failures { get; set; }
        public string CaptchaToken { get; set; }
        public string CaptchaAnswer { get; set; }
        public List<string> Contacts { get; } = new List<string>();
    }

    public class Accounts
    {
        private readonly Dictionary<string, Account> users = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();

        /// <summary>users: "name@gmail.com:password"; contacts: "owner@gmail.com:contact@gmail.com".</summary>
        public Accounts(IEnumerable<string> users, IEnumerable<string> contacts)
        {
            foreach (var user in users)
            {
                int colon = user.IndexOf(':');
                var id = UserId(user.Substring(0, colon));
                this.users[id] = new Account { Id = id, Password = user.Substring(colon + 1) };
            }

            foreach (var contact in contacts)
            {
                int colon = contact.IndexOf(':');
                this.Find(UserId(contact.Substring(0, colon))).Contacts.Add(UserId(contact.Substring(colon + 1)));
            }
        }

        public static string UserId(string email)
        {
            foreach (var suffix in new[] { "@gmail.com", "@google.com" })
            {
                if (email.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return email.Substring(0, email.Length - suffix.Length);
                }
            }

            return email;
        }

        public Account Find(string userId)
        {
            lock (this)
            {
                Account account;
                this.users.TryGetValue(userId, out account);
                return account;
            }
        }

        /// <summary>The account of the "Authorization: GoogleLogin auth=token" header, or null.</summary>
        public Account Authenticate(HttpRequest request)
        {
            const string prefix = "GoogleLogin auth=";
            string header = request.Headers.Authorization;
            Account account = null;
            lock (this)
            {
                if (header != null && header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    this.tokens.TryGetValue(header.Substring(prefix.Length).Trim(), out account);
                }
            }

            return account;
        }

        /// <summary>The answer of a standing captcha challenge (what a user reads off the image).</summary>
        public string CaptchaAnswer(string token)
        {
            lock (this)
            {
                foreach (var account in this.users.Values)
                {
                    if (account.CaptchaToken == token)
                    {
                        return account.CaptchaAnswer;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Only Email, Passwd, logintoken and logincaptcha are read. The service, accountType and
        /// source fields that a ClientLogin request sends are ignored in this stub, so one token
        /// here works for every service.
        /// </summary>
        public IResult Login(IFormCollection form)
        {
            lock (this)
            {
                var account = this.Find(UserId(form["Email"].ToString()));
                if (account == null)
                {
                    return Error("BadAuthentication");
                }

                if (account.CaptchaToken != null)
                {
                    if (form["logintoken"] != account.CaptchaToken
                        || !string.Equals(form["logincaptcha"], account.CaptchaAnswer, StringComparison.OrdinalIgnoreCase))
                    {
                        return Challenge(account);
                    }

                    account.CaptchaToken = null;
                }
                else if (account.Failures >= 3)
                {
                    account.CaptchaToken = NewToken();
                    account.CaptchaAnswer = RandomNumberGenerator.GetInt32(10000, 100000).ToString();
                    // The answer goes to the console because the image from Captcha holds only
                    // stripes coloured from the answer's hash, whereas a live captcha image shows
                    // the characters to type.
                    Console.WriteLine("Captcha for {0}: {1} (token {2})", account.Id, account.CaptchaAnswer, account.CaptchaToken);
                    return Challenge(account);
                }

                if (form["Passwd"] != account.Password)
                {
                    account.Failures++;
                    return Error("BadAuthentication");
                }

                account.Failures = 0;
                var auth = NewToken();
                // Tokens stay in this dictionary with no expiry until the process ends, and each
                // login adds another; live ClientLogin tokens expire.
                this.tokens[auth] = account;
                return Results.Text("SID=" + NewToken() + "\nLSID=" + NewToken() + "\nAuth=" + auth + "\n");
            }
        }

        public IResult Captcha(string token)
        {
            var answer = this.CaptchaAnswer(token);
            return answer == null ? Results.NotFound() : Results.Bytes(Bitmap(120, 40, answer.GetHashCode()), "image/bmp");
        }

        /// <summary>A small 24-bit BMP of diagonal stripes coloured from the seed.</summary>
        public static byte[] Bitmap(int width, int height, int seed)
        {
            int stride = (width * 3 + 3) & ~3;
            var bytes = new byte[54 + stride * height];
            var span = bytes.AsSpan();
            bytes[0] = (byte)'B';
            bytes[1] = (byte)'M';
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(2), bytes.Length);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(10), 54);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(14), 40);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(18), width);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(22), height);
            BinaryPrimitives.WriteInt16LittleEndian(span.Slice(26), 1);
            BinaryPrimitives.WriteInt16LittleEndian(span.Slice(28), 24);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(34), stride * height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bool stripe = (x + y) / 8 % 2 == 0;
                    for (int c = 0; c < 3; c++)
                    {
                        bytes[54 + y * stride + x * 3 + c] = stripe ? (byte)(seed >> (c * 8)) : (byte)255;
                    }
                }
            }

            return bytes;
        }

        private static IResult Error(string name)
        {
            return Results.Text("Error=" + name + "\n", statusCode: 403);
        }

        private static IResult Challenge(Account account)
        {
            return Results.Text("Error=CaptchaRequired\nCaptchaToken=" + account.CaptchaToken
                + "\nCaptchaUrl=Captcha?ctoken=" + account.CaptchaToken + "\n", statusCode: 403);
        }

        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }
}
