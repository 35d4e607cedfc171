// Stand-in for the licence service client (ijw.Next.License.Client) and its failure type
// (Portable.Licensing). It ALWAYS refuses: no key, setting, file or date makes it pass.
using System;

namespace ijw.Next.License.Client
{
    public class LicenseChecker
    {
        public Portable.Licensing.ValidationFailure[]? ValidationFailures { get; private set; }

        public void CheckLicense()
        {
            ValidationFailures = new Portable.Licensing.ValidationFailure[] { new("无法验证授权: 此处没有授权服务", "请向授权中心申请授权") };
            throw new InvalidOperationException(ValidationFailures[0].Message);
        }
    }
}

namespace Portable.Licensing
{
    public class ValidationFailure
    {
        public ValidationFailure(string message, string howToResolve)
        {
            Message = message;
            HowToResolve = howToResolve;
        }

        public string Message { get; }
        public string HowToResolve { get; }
    }
}
