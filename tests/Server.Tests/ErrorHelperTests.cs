using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class ErrorHelperTests
{
    [Fact]
    public async Task TimelineErrorMessage_NamesWhatIsKnownOfTheTimeline()
    {
        // Starting the host first makes the database exist before rows are inserted into it.
        using var factory = new ServerFactory();
        factory.CreateClient();
        var owner = await factory.Services.GetRequiredService<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "ann@x.org", "ann@x.org", "Ann"), default);
        // t2's owner id 999 matches no user and its computer is NULL. t3 has no row at all.
        using (var connection = factory.Services.GetRequiredService<Database>().Open())
            Database.Execute(connection, "INSERT INTO TimelineRow VALUES ('t1', @owner, 'Laptop', 'ManicTime/Tags'), ('t2', 999, NULL, 'ManicTime/Documents')",
                ("@owner", owner.UserId));
        var helper = factory.Services.GetRequiredService<ErrorHelper>();
        var error = new InvalidOperationException("boom");

        // Unknown or missing fields give empty parts. A timeline with no row gives only its id
        // before the exception text.
        Assert.Equal($"Error on timeline t1, Ann, Laptop, ManicTime/Tags. {error}", await helper.CreateTimelineErrorMessageAsync(error, "t1", default));
        Assert.Equal($"Error on timeline t2, , , ManicTime/Documents. {error}", await helper.CreateTimelineErrorMessageAsync(error, "t2", default));
        Assert.Equal($"Error on timeline t3. {error}", await helper.CreateTimelineErrorMessageAsync(error, "t3", default));
    }
}
