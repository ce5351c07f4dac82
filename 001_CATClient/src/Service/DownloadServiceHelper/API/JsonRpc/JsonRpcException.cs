/*
 * Exception for a failed JSON-RPC call that keeps the numeric error code and the structured
 * ExceptionData beside the base message.
 */
using System;

namespace PrinoVan.Service.DownloadServiceHelper.API.JsonRpc
{
    public class JsonRpcException : Exception
    {
        public int Code { get; }

        public ExceptionData ExceptionData { get; }

        public JsonRpcException(int code, string message, ExceptionData data) : base(message)
        {
            Code = code;
            ExceptionData = data;
        }
    }
}
