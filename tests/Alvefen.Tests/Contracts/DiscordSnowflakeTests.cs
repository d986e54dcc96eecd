using System.Text.Json;
using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class DiscordSnowflakeTests
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Theory]
    [InlineData("80351110224678912", true)]
    [InlineData("18446744073709551615", true)]
    [InlineData("18446744073709551616", false)]
    [InlineData("8035111022467891", false)]
    [InlineData("803511102246789123456", false)]
    [InlineData("08035111022467891", false)]
    [InlineData("80351110224678x12", false)]
    [InlineData(null, false)]
    public void IsValid_accepts_17_to_20_digits_without_a_leading_zero_within_ulong(string? value, bool valid) =>
        Assert.Equal(valid, DiscordSnowflake.IsValid(value));

    [Fact]
    public void Converter_reads_a_numeric_snowflake_without_losing_digits()
    {
        var role = JsonSerializer.Deserialize<CustomerDiscordRoleDto>("{\"id\":1234567890123456789,\"name\":\"Staff\"}", Web)!;
        Assert.Equal("1234567890123456789", role.Id);
        Assert.Equal("{\"id\":\"1234567890123456789\",\"name\":\"Staff\"}", JsonSerializer.Serialize(role, Web));
    }

    [Fact]
    public void Converter_reads_a_string_snowflake_as_is()
    {
        var role = JsonSerializer.Deserialize<CustomerDiscordRoleDto>("{\"id\":\"987654321098765432\",\"name\":\"x\"}", Web)!;
        Assert.Equal("987654321098765432", role.Id);
    }

    [Theory]
    [InlineData("1.5")]
    [InlineData("true")]
    public void Converter_refuses_anything_but_a_string_or_a_whole_number(string json) =>
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<CustomerDiscordRoleDto>($"{{\"id\":{json},\"name\":\"x\"}}", Web));
}
