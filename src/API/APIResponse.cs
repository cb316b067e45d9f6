/*
 * Models the JSON envelope of API responses: a success flag, an error code and an error message.
 * Generic variants read their payload from "data" or "nodes". The exception carries an HTTP status
 * code and an optional error code.
 */
using Newtonsoft.Json;
using System;

namespace Ralmelix.API
{
    public class ApiException : Exception
    {
        public System.Net.HttpStatusCode StatusCode { get; private set; }
        public string ErrorCode { get; private set; }

        /// <summary>
        /// The message falls back from errorMessage to errorCode to a text naming the status, so
        /// the exception message is never null.
        /// </summary>
        public ApiException(System.Net.HttpStatusCode statusCode, string errorCode = null, string errorMessage = null) :
            base(errorMessage ?? errorCode ?? $"Unknown API error: status code {statusCode}")
        {
            this.StatusCode = statusCode;
            this.ErrorCode = errorCode;
        }

    }

    public class ApiResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("code")]
        public string ErrorCode { get; set; }

        [JsonProperty("message")]
        public string ErrorMessage { get; set; }

        public bool IsSuccess => Success;
        public bool IsError => !Success;

        /// <summary>
        /// The base envelope has no payload field, so it always reports data as present.
        /// </summary>
        public virtual bool HasData => true;

    }

    public class ApiResponse<T> : ApiResponse
    {
        [JsonProperty("data")]
        public T Data { get; set; }

        public override bool HasData => Data != null;
    }


    public class NodeListApiResponse<T> : ApiResponse
    {
        [JsonProperty("nodes")]
        public T Data { get; set; }

        public override bool HasData => Data != null;
    }


}
