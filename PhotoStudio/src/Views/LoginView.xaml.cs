/*
 * Signs the user in: a click runs the Google OAuth flow for a token, passes its ID token to the
 * account server, and raises LoginSucceeded only when the server authenticates the account and it
 * has not expired. Each attempt has its own CancellationTokenSource, kept in a field. A newer
 * attempt, ResetAfterSignOut and unloading the page all cancel and dispose it, and the cancelled
 * attempt then drops its result silently. SetBusy drives the button, progress ring and status text
 * for each outcome. The page also shows a scrollable privacy policy dialog whose inquiry address
 * is rendered as a clickable link.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PhotoStudio.Models;
using PhotoStudio.Services;
using Windows.System;

namespace PhotoStudio.Views
{
    public sealed partial class LoginView : Page
    {
        /// <summary>
        /// Both clients are created with the page and reused by every sign-in attempt.
        /// </summary>
        private readonly GoogleOAuthService googleOAuthService = new();
        private readonly FolioAuthClient folioAuthClient = new();
        /// <summary>
        /// Source of the attempt in flight, or null when none has started or after a reset or
        /// unload. Whatever replaces or clears it cancels and disposes it first.
        /// </summary>
        private CancellationTokenSource? loginCancellation;

        /// <summary>
        /// Raised with the server's response only after authentication passed and both expiry
        /// checks found the account still valid.
        /// </summary>
        public event EventHandler<GoogleLoginResponse>? LoginSucceeded;

        public LoginView()
        {
            this.InitializeComponent();
            // Unloading cancels an unfinished attempt so that its late result is dropped.
            this.Unloaded += this.LoginView_Unloaded;
        }

        public void ResetAfterSignOut(string message)
        {
            // Cancelling makes a pending attempt return without touching the screen, so a late
            // server reply cannot sign the user back in.
            loginCancellation?.Cancel();
            loginCancellation?.Dispose();
            loginCancellation = null;
            // Busy off re-enables the login button and hides the progress ring while showing the
            // given message.
            SetBusy(false, message);
        }

        private async void GoogleLoginButton_Click(object sender, RoutedEventArgs e)
        {
            await SignInAsync();
        }

        private async void PrivacyPolicyButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = "개인정보처리방침",
                CloseButtonText = "닫기",
                DefaultButton = ContentDialogButton.Close
            };
            // MaxHeight keeps the long policy text inside a scrolling area rather than letting it
            // stretch the dialog.
            dialog.Content = new ScrollViewer
            {
                MaxHeight = 560,
                Content = CreatePrivacyPolicyContent()
            };
            await dialog.ShowAsync();
        }

        private static Microsoft.UI.Xaml.Controls.RichTextBlock CreatePrivacyPolicyContent()
        {
            const string inquiryUrl = "https://privacy-contact.example/inquiry";
            const string content = """
PhotoStudio 개인정보처리방침

PhotoStudio(이하 "서비스")는 이용자의 개인정보를 중요하게 생각하며, 개인정보 보호법 등 관련 법령을 준수하기 위하여 다음과 같이 개인정보처리방침을 수립·공개합니다.

시행일: 2026년 8월 19일

1. 개인정보의 처리 목적

서비스는 다음 목적을 위해 개인정보를 처리합니다.

- Google 계정을 이용한 로그인 및 본인 확인
- 서비스 이용 자격, 만료일, 계정 상태 확인
- 부정 이용 방지, 장애 대응, 로그인 이력 관리
- 공지사항 제공 및 프로그램 업데이트 확인
- 이용자 문의 대응

서비스는 사진 편집 프로그램으로, 이용자가 불러온 사진 파일은 미리보기, 보정, 필터, 프레임, 리사이즈, 내보내기 등 로컬 기능을 위해 사용됩니다. 일반적인 편집 과정에서 사진 파일 또는 편집 결과물을 서비스 서버로 업로드하지 않습니다.

2. 처리하는 개인정보 항목

서비스는 Google 로그인 및 계정 확인 과정에서 다음 개인정보를 처리할 수 있습니다.

- Google 계정 정보: 이메일 주소, 이름 또는 닉네임, 프로필 이미지 URL, Google 계정 고유 식별자
- 인증 정보: Google ID 토큰
- 서비스 계정 정보: 계정 상태, 이용 만료일, 가입·등록 일시
- 로그인 이력: 로그인 일시, 접속 IP 주소
- 기기 정보: 컴퓨터 이름, 운영체제 정보, OS 아키텍처, 프로세스 아키텍처, .NET 런타임 정보
- 문의 처리 정보: 이용자가 문의 시 제공하는 연락처, 문의 내용

서비스는 주민등록번호 등 고유식별정보와 민감정보를 의도적으로 수집하지 않습니다.

3. 개인정보의 처리 및 보유 기간

서비스는 개인정보 처리 목적 달성에 필요한 기간 동안 개인정보를 보유하며, 보유 목적이 달성되거나 이용자가 삭제를 요청하는 경우 지체 없이 파기합니다. 다만 법령에 따라 보존해야 하는 경우에는 해당 법령에서 정한 기간 동안 보관할 수 있습니다.

- 계정 정보: 서비스 이용 기간 동안 보관, 삭제 요청 또는 서비스 제공 목적 달성 시 파기
- 로그인 이력 및 기기 정보: 보안, 장애 대응, 부정 이용 방지를 위해 필요한 기간 동안 보관 후 파기
- 문의 처리 정보: 문의 처리 완료 후 분쟁 대응에 필요한 기간 동안 보관 후 파기

4. 개인정보의 제3자 제공

서비스는 이용자의 개인정보를 원칙적으로 제3자에게 제공하지 않습니다. 다만 다음의 경우에는 예외로 합니다.

- 이용자가 사전에 동의한 경우
- 법령에 특별한 규정이 있거나 수사기관 등 적법한 절차에 따른 요청이 있는 경우
- 생명, 신체, 재산상 급박한 이익을 보호하기 위해 필요한 경우

Google 로그인 과정에서는 이용자가 Google 계정을 통해 인증을 진행하며, Google의 개인정보 처리방침 및 계정 정책이 함께 적용될 수 있습니다.

5. 개인정보 처리의 위탁

현재 서비스 코드 기준으로 이용자 사진 파일의 편집 처리를 외부 업체에 위탁하지 않습니다. 서비스 운영 과정에서 서버, 데이터베이스, 배포 저장소 등 외부 인프라를 이용하는 경우 해당 인프라 제공자는 안정적인 서비스 제공을 위한 기술적 처리 환경으로 사용될 수 있습니다.

향후 개인정보 처리 업무를 위탁하는 경우 위탁받는 자, 위탁 업무의 내용, 보유 및 이용 기간을 본 방침 또는 별도 고지를 통해 공개하겠습니다.

6. 개인정보의 국외 이전

서비스가 자체적으로 이용자 개인정보를 국외로 이전하도록 설계되어 있지는 않습니다. 다만 Google 로그인 및 GitHub 기반 업데이트·다운로드와 같이 국외 사업자가 제공하는 서비스를 이용하는 과정에서 해당 사업자의 정책에 따라 접속 정보 등이 국외에서 처리될 수 있습니다.

7. 개인정보의 파기 절차 및 방법

서비스는 개인정보의 처리 목적이 달성되거나 보유 기간이 종료된 경우 해당 정보를 지체 없이 파기합니다.

- 전자적 파일: 복구할 수 없는 방법으로 삭제
- 데이터베이스 기록: 삭제 또는 식별할 수 없도록 처리
- 출력물: 분쇄 또는 소각

8. 정보주체와 법정대리인의 권리·의무 및 행사 방법

이용자는 언제든지 개인정보 열람, 정정, 삭제, 처리정지, 동의 철회를 요청할 수 있습니다. 회원 탈퇴는 프로그램의 계정 메뉴에서 Google 계정 재인증 후 직접 요청할 수 있으며, 개인정보 보호책임자에게 연락하여 요청할 수도 있습니다. 서비스는 본인 확인 후 관련 법령에 따라 지체 없이 조치합니다.

9. 만 14세 미만 아동의 개인정보 처리

서비스는 원칙적으로 만 14세 미만 아동의 회원가입 및 개인정보 수집을 제한합니다.

다만 서비스 이용 과정에서 만 14세 미만 아동의 개인정보를 수집·이용해야 하는 경우에는 개인정보 보호법 등 관련 법령에 따라 법정대리인의 동의를 받은 후 필요한 범위에서만 개인정보를 처리합니다.

법정대리인은 만 14세 미만 아동의 개인정보에 대해 열람, 정정, 삭제, 처리정지, 동의 철회를 요청할 수 있으며, 서비스는 본인 및 법정대리인 확인 후 관련 법령에 따라 지체 없이 필요한 조치를 합니다.

10. 개인정보의 안전성 확보 조치

서비스는 개인정보 보호를 위해 다음 조치를 취합니다.

- 개인정보 접근 권한 제한
- 로그인 및 인증 정보의 목적 외 사용 제한
- 개인정보 처리 시스템 접근 기록 관리
- 서버 및 데이터베이스 접근 통제
- 보안 사고 대응을 위한 로그인 이력 관리
- 불필요한 개인정보 수집 최소화

11. 자동 수집 장치의 설치·운영 및 거부

서비스는 데스크톱 프로그램이며 웹 브라우저 쿠키를 자체적으로 설치하거나 운영하지 않습니다. 다만 Google 로그인, 업데이트 확인, 공지사항 조회 등 외부 서비스 접속 과정에서 해당 서비스가 자체 정책에 따라 쿠키 또는 접속 정보를 처리할 수 있습니다.

12. 개인정보 보호책임자

서비스는 개인정보 처리와 관련한 문의, 열람·정정·삭제 요청, 피해 구제 요청을 처리하기 위해 아래와 같이 개인정보 보호책임자를 지정합니다.

- 개인정보 보호책임자: 홍길동
- 문의: https://privacy-contact.example/inquiry

13. 권익침해 구제 방법

이용자는 개인정보 침해에 대한 신고나 상담이 필요한 경우 아래 기관에 문의할 수 있습니다.

- 개인정보침해신고센터: 국번없이 118, https://privacy.kisa.or.kr
- 개인정보분쟁조정위원회: 1833-6972, https://www.kopico.go.kr
- 대검찰청 사이버수사과: 국번없이 1301, https://www.spo.go.kr
- 경찰청 사이버범죄 신고시스템: 국번없이 182, https://ecrm.police.go.kr

14. 개인정보처리방침의 변경

본 개인정보처리방침은 법령, 서비스 내용, 개인정보 처리 방식의 변경에 따라 수정될 수 있습니다. 변경 사항이 있는 경우 프로그램 공지사항 또는 서비스 화면을 통해 안내합니다.
""";

            var text = new Microsoft.UI.Xaml.Controls.RichTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            };
            var paragraph = new Microsoft.UI.Xaml.Documents.Paragraph();
            // Ordinal search for the first occurrence of the address. The body is split around it
            // so only that occurrence becomes a link.
            var index = content.IndexOf(inquiryUrl, StringComparison.Ordinal);
            if (index < 0)
            {
                // If the text does not contain the address, the whole body goes into one plain
                // run.
                paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = content });
            }
            else
            {
                // Example: if the address starts at index 1000 and is N characters long,
                // characters 0 to 999 form this run, the link shows the address, and the last run
                // starts at 1000 + N.
                paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = content[..index] });
                var link = new Microsoft.UI.Xaml.Documents.Hyperlink();
                link.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = inquiryUrl });
                // The handler is static and opens a fixed address, whichever link raised it.
                link.Click += PrivacyPolicyInquiryLink_Click;
                paragraph.Inlines.Add(link);
                paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = content[(index + inquiryUrl.Length)..] });
            }
            text.Blocks.Add(paragraph);
            return text;
        }

        private static async void PrivacyPolicyInquiryLink_Click(Microsoft.UI.Xaml.Documents.Hyperlink sender, Microsoft.UI.Xaml.Documents.HyperlinkClickEventArgs args)
        {
            // Opens the same address as inquiryUrl with the system's default handler for it.
            await Launcher.LaunchUriAsync(new Uri("https://privacy-contact.example/inquiry"));
        }

        private async Task SignInAsync()
        {
            // The attempt keeps this local reference, so its later checks test its own
            // cancellation even after the field has been replaced.
            var cts = new CancellationTokenSource();
            loginCancellation?.Cancel();
            loginCancellation?.Dispose();
            loginCancellation = cts;

            // The button stays disabled until a later SetBusy(false, ...), so a second click
            // cannot start an overlapping attempt through the UI.
            SetBusy(true, "Google 로그인 창을 여는 중입니다.");

            try
            {
                var googleToken = await googleOAuthService.SignInAsync(cts.Token);
                // A newer attempt, a sign-out or an unload cancelled this one during the Google
                // flow. Returning leaves the screen to whoever cancelled.
                if (cts.IsCancellationRequested) return;
                // A null token is treated as the user abandoning the Google flow.
                if (googleToken is null)
                {
                    SetBusy(false, "로그인이 취소되었습니다.");
                    return;
                }

                // Only the status text changes here; the page stays busy through the server call.
                StatusText.Text = "서버에서 계정을 확인하는 중입니다.";
                var login = await folioAuthClient.LoginAsync(googleToken.IdToken, cts.Token);
                // A sign-out or unload during the awaits cancelled (and may have disposed) this
                // attempt's source; its late result must not reopen the session.
                if (cts.IsCancellationRequested) return;
                if (!login.IsAuthenticated)
                {
                    // Falls back to a generic failure message when the server sends none or only
                    // whitespace.
                    SetBusy(false, string.IsNullOrWhiteSpace(login.Message) ? "로그인에 실패했습니다." : login.Message);
                    return;
                }

                // Access is refused if either the server's flag or the returned expiry date marks
                // the account as expired.
                if (login.IsExpired || IsExpired(login.ExpiredAt))
                {
                    SetBusy(false, "만료기간이 지났습니다. 확인부탁드립니다.");
                    return;
                }

                // Clears the status and re-enables the button before handing the response to
                // subscribers.
                SetBusy(false, string.Empty);
                LoginSucceeded?.Invoke(this, login);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Cancelled by a newer attempt, ResetAfterSignOut or leaving the page; the screen is theirs.
            }
            catch (Exception ex)
            {
                // Any other failure, including a cancellation this attempt did not request, ends
                // the busy state and shows the exception's message.
                SetBusy(false, ex.Message);
            }
        }

        private static bool IsExpired(DateTimeOffset? expiredAt)
        {
            // A missing date means no expiry. Because of <=, a date equal to the current instant
            // already counts as expired.
            return expiredAt.HasValue && expiredAt.Value <= DateTimeOffset.UtcNow;
        }

        private void SetBusy(bool isBusy, string message)
        {
            GoogleLoginButton.IsEnabled = !isBusy;
            LoginProgress.IsActive = isBusy;
            // The idle ring is collapsed as well as inactive, so it takes no layout space.
            LoginProgress.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = message;
        }

        private void LoginView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unlike ResetAfterSignOut, this leaves the controls untouched, since the page is
            // going away.
            loginCancellation?.Cancel();
            loginCancellation?.Dispose();
            loginCancellation = null;
        }
    }
}
