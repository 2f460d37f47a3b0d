/*
 * Runs each Encryption call once on command-line arguments and prints the results. It unlocks with
 * the key in args[0] and hashes the password in args[5] two ways. It checks the two hashes against
 * each other, then against the user table on the server in args[1], also with its own select.
 * Last, it checks the version for a system location.
 */
using System;
using Cryptography;

// args: key server sqluid sqlpwd userid password systemLocation version
class Program
{
    static void Main(string[] args)
    {
        Encryption enc = new Encryption();
        enc.Inti(args[0]);
        string hash = enc.GetHash(args[5]);
        string hashNumber = enc.GetHashNumber(args[5]);
        Console.WriteLine("GetHash: " + hash);
        Console.WriteLine("GetHashNumber: " + hashNumber);
        Console.WriteLine("Authenticate(hash, hashNumber): " + enc.Authenticate(hash, hashNumber));
        Console.WriteLine("Authenticate(server): " + enc.Authenticate(args[1], args[2], args[3], args[4], hashNumber));
        Console.WriteLine("Authenticate(sqlselect): " + enc.Authenticate(args[1], args[2], args[3], args[4], hashNumber,
            "select PapPassword from Common..___uUsers where userID = '" + args[4] + "'"));
        Console.WriteLine("CheckVersion: " + enc.CheckVersion(args[1], args[2], args[3], args[6], args[7]));
    }
}
