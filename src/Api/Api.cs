/*
 * Newtonsoft.Json shapes for Skroutz API bodies: a success flag with a message, an error list
 * where each error has a code and several messages, and an order wrapper around one order DTO.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Skroutz.Api;

public class SuccessResponse
{
    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }
}

public class SkroutzErrorResponse
{
    [JsonProperty("errors")]
    public List<SkroutzError> Errors { get; set; }
}

public class SkroutzError
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("messages")]
    public List<string> Messages { get; set; }
}

public class OrderResponse
{
    [JsonProperty("order")]
    public SkroutzOrderDto Order { get; set; }
}
