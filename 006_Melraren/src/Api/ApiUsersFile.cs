/*
 * Plain data types for API accounts and their keys, plus ApiCaller, the identity an ApiRequest
 * carries in its Caller property; the users file holds a list of ApiUser records, and each user
 * owns its own list of ApiUserKey entries.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Melraren.Api;

#region user accounts and keys

public class ApiUserKey
{
    public Guid Id { get; set; }
    public string Label { get; set; }
    public string Hash { get; set; }
    public string Prefix { get; set; }      // to tell keys apart in the UI
    public DateTime Created { get; set; }
}

public class ApiUser
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public ApiRole Role { get; set; }
    public string PasswordHash { get; set; }
    public bool Disabled { get; set; }
    public DateTime Created { get; set; }
    public List<ApiUserKey> Keys { get; set; } = new List<ApiUserKey>();
}

public class ApiUsersFile
{
    public bool TrustThisMachine { get; set; } = true;
    public List<ApiUser> Users { get; set; } = new List<ApiUser>();
}

// Who a request is being made as.
public class ApiCaller
{
    public static readonly ApiCaller Anonymous = new ApiCaller { Role = ApiRole.None, Via = "anonymous" };

    public ApiRole Role { get; set; }
    public string Via { get; set; } // this-computer | user | environment-token | anonymous
    public ApiUser User { get; set; }

    /// <summary>
    /// Picks a display name by precedence: a linked User always wins whatever Via says. Otherwise
    /// this-computer and environment-token get fixed labels, and anonymous or any other Via gives
    /// null.
    /// </summary>
    public string Name =>
        User != null ? User.Name
        : Via == "this-computer" ? "This computer"
        : Via == "environment-token" ? "FPV_API_TOKEN"
        : null;
}

#endregion
