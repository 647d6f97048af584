/*
 * Each test runs CredentialStore.exe as its own process through Run.Program, passing the store
 * folder as a single quoted argument and one JSON request on standard input. Ask requires exit
 * code 0 and returns standard output. xUnit builds a new instance for every test, so each test
 * starts with its own empty store folder. A read answers with the saved username and password, or
 * with {} when there is none.
 */
using Xunit;

public class CredentialStoreTests {
  readonly string store = Run.TemporaryFolder();

  string Ask(string request) {
    string output, error;
    Assert.Equal(0, Run.Program("CredentialStore.exe", "\"" + store + "\"", request, out output, out error));
    return output;
  }

  [Fact]
  public void SaveThenReadAnswersTheSavedPairAndASecondSaveReplacesIt() {
    Ask("{\"action\":\"save\",\"service\":\"demo\",\"username\":\"张三\",\"password\":\"first\"}");
    Assert.Equal("{\"username\":\"张三\",\"password\":\"first\"}", Ask("{\"action\":\"read\",\"service\":\"demo\"}"));
    Ask("{\"action\":\"save\",\"service\":\"demo\",\"username\":\"李四\",\"password\":\"second\"}");
    Assert.Equal("{\"username\":\"李四\",\"password\":\"second\"}", Ask("{\"action\":\"read\",\"service\":\"demo\"}"));
  }

  [Fact]
  public void ReadAnswersEmptyWhenNothingIsSavedForThatService() {
    Assert.Equal("{}", Ask("{\"action\":\"read\",\"service\":\"demo\"}"));
    Ask("{\"action\":\"save\",\"service\":\"demo\",\"username\":\"u\",\"password\":\"p\"}");
    Assert.Equal("{}", Ask("{\"action\":\"read\",\"service\":\"other\"}"));
  }

  [Fact]
  public void ClearForgetsTheService() {
    Ask("{\"action\":\"save\",\"service\":\"demo\",\"username\":\"u\",\"password\":\"p\"}");
    Ask("{\"action\":\"clear\",\"service\":\"demo\"}");
    Assert.Equal("{}", Ask("{\"action\":\"read\",\"service\":\"demo\"}"));
  }

  [Theory]
  [InlineData("{\"action\":\"read\"}")]
  [InlineData("{\"action\":\"remove\",\"service\":\"demo\"}")]
  public void AMissingServiceOrAnUnknownActionExitsOneWithTheMessage(string request) {
    string output, error;
    // A request without a service, or with an unknown action such as remove, must exit 1, print
    // nothing to standard output and put only the fixed message on standard error.
    Assert.Equal(1, Run.Program("CredentialStore.exe", "\"" + store + "\"", request, out output, out error));
    Assert.Equal("", output);
    Assert.Equal("无法读取或保存本机记住密码，请重新输入密码。", error);
  }
}
