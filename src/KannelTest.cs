using System.Threading;
using System.Threading.Tasks;

namespace KannelClient;

/// <summary>
/// One check of the registry: sends its request through the client and turns the reply, or the
/// exception, into a TestOutcome.
/// </summary>
public delegate Task<TestOutcome> KannelTest(
    KannelClient client,
    Configuration configuration,
    CancellationToken cancellationToken);
