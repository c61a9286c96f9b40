/*
 * Carries the numeric code, HTTP status, error type and description of a failed call, which
 * callers read.
 */
using System;
using System.Net;

namespace HybrisConnect.Model
{
    public class HybrisException : Exception
    {
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public HttpStatusCode HttpStatus { get; set; }
        public string ErrorType { get; set; }
    }
}
