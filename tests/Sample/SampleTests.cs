using NUnit.Framework;

namespace Sample;

public class SampleTests
{
    [Test]
    public void Passes() => Assert.That(1 + 1, Is.EqualTo(2));

    [Test]
    public void Fails() => Assert.Fail("expected failure");

    // Data-driven rows under one name, so they share one test case id: the second row fails.
    [TestCase(1, TestName = "Rows"), TestCase(2, TestName = "Rows")]
    public void Row(int value) => Assert.That(value, Is.EqualTo(1));

    [Test, Ignore("ignored on purpose")]
    public void Ignored()
    {
    }

    // Runs only when a request selects it, long enough to be canceled.
    [Test, Category("Slow")]
    public void Waits()
    {
        TestContext.Progress.WriteLine("waiting");
        Thread.Sleep(TimeSpan.FromMinutes(2));
    }
}
