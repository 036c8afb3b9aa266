-- Tables read or written by the Core services (Dalvavel.Core/src/Services), one CREATE TABLE each.
-- Plain T-SQL for SQL Server; the stand-in (stubs/sqlserver) builds its database from this file.
-- The connection strings name several databases (appdb, app_db, dalvavel24_tory, presence_db,
-- mapstore, library_db, card_db, game_db, dalvavel_gostop, app_telemetry, watch_db); the same tables
-- serve all of them. The downloads and other Core-service tables come first, then the app options,
-- the branch accounts and the admin data. branchplus2, branch_event and product_2012, which the
-- first services use too, are defined in the branch accounts section.

-- ============ downloads ============

-- map download ("install monitor") log
CREATE TABLE branch_monitor_2012 (
  idx         INT IDENTITY(1,1) PRIMARY KEY,
  [date]      DATETIME      NOT NULL DEFAULT GETDATE(),
  branch_name NVARCHAR(100) NULL,
  branch_id   VARCHAR(50)   NULL,
  model       NVARCHAR(300) NULL,                         -- model name or a '*.ver' file name
  memoryver   NVARCHAR(300) NULL,
  branch_ver  VARCHAR(40)   NULL,
  branch_ad   VARCHAR(20)   NULL,
  branch_ip2  VARCHAR(50)   NULL,
  branch_mac  VARCHAR(100)  NULL,
  branch_host NVARCHAR(100) NULL
);

-- ============ notices ============

CREATE TABLE broadcast_notice (
  idx          INT IDENTITY(1,1) PRIMARY KEY,
  title        NVARCHAR(200) NOT NULL,
  body         NVARCHAR(MAX) NULL,
  image        VARBINARY(MAX) NULL,                       -- DATALENGTH(image) read with GetInt64
  img_name     NVARCHAR(260) NULL,
  link         NVARCHAR(500) NULL,
  target_ad    VARCHAR(20)   NULL,                        -- NULL / '' = all branches
  start_at     DATETIME      NOT NULL,
  end_at       DATETIME      NOT NULL,
  once_per_day BIT           NOT NULL DEFAULT 0,
  once_only    BIT           NOT NULL DEFAULT 0,
  created_by   NVARCHAR(50)  NULL,
  created_at   DATETIME      NOT NULL DEFAULT GETDATE(),
  canceled_at  DATETIME      NULL,
  urgent       BIT           NULL                         -- probed with COL_LENGTH
);

CREATE TABLE broadcast_read (
  notice_idx INT         NOT NULL,
  branch_id  VARCHAR(50) NOT NULL,
  app_ver    VARCHAR(40) NULL,
  at         DATETIME    NOT NULL DEFAULT GETDATE(),
  PRIMARY KEY (notice_idx, branch_id)                     -- one row per notice and branch
);

-- boards: 'notice', 'navistory', 'fw_m', ...
CREATE TABLE dalvavel_notice (
  inx       INT IDENTITY(1,1) PRIMARY KEY,
  board     VARCHAR(20)   NOT NULL DEFAULT 'notice',
  title     NVARCHAR(200) NULL,
  content   NVARCHAR(MAX) NULL,
  writer    NVARCHAR(100) NULL,
  reg_date  DATETIME      NULL DEFAULT GETDATE(),
  views     INT           NOT NULL DEFAULT 0,
  is_pinned BIT           NOT NULL DEFAULT 0
);

CREATE TABLE dalvavel_notice_comment (
  inx        INT IDENTITY(1,1) PRIMARY KEY,
  notice_inx INT           NOT NULL,
  writer     NVARCHAR(100) NULL,
  content    NVARCHAR(MAX) NULL,
  reg_date   DATETIME      NULL DEFAULT GETDATE(),
  parent_inx INT           NULL
);
CREATE INDEX IX_notice_comment_notice ON dalvavel_notice_comment (notice_inx);

-- ============ market, webhard ============

CREATE TABLE dalvavel_market (
  inx        INT IDENTITY(1,1) PRIMARY KEY,
  category   NVARCHAR(20)  NOT NULL,
  title      NVARCHAR(200) NOT NULL,
  price      INT           NULL,
  price_type TINYINT       NOT NULL DEFAULT 0,
  cond       NVARCHAR(20)  NULL,
  body       NVARCHAR(MAX) NULL,
  branch_id  VARCHAR(50)   NOT NULL,
  shop_name  NVARCHAR(100) NULL,
  region     NVARCHAR(50)  NULL,
  phone      VARCHAR(30)   NULL,
  status     TINYINT       NOT NULL DEFAULT 0,            -- 2 = sold
  views      INT           NOT NULL DEFAULT 0,
  created_at DATETIME      NOT NULL DEFAULT GETDATE(),
  updated_at DATETIME      NULL,
  deleted    BIT           NOT NULL DEFAULT 0
);

CREATE TABLE dalvavel_market_photo (
  post_inx INT            NOT NULL,
  seq      TINYINT        NOT NULL,
  img      VARBINARY(MAX) NOT NULL,
  thumb    VARBINARY(MAX) NOT NULL,
  PRIMARY KEY (post_inx, seq)
);

CREATE TABLE dalvavel_webhard (
  inx         INT IDENTITY(1,1) PRIMARY KEY,
  branch_id   VARCHAR(50)   NOT NULL,
  branch_name NVARCHAR(100) NULL,
  title       NVARCHAR(200) NOT NULL,
  content     NVARCHAR(MAX) NULL,
  file_url    NVARCHAR(500) NULL,
  file_name   NVARCHAR(260) NULL,
  file_size   BIGINT        NULL,
  downloads   INT           NOT NULL DEFAULT 0,
  is_active   BIT           NOT NULL DEFAULT 1,
  reg_date    DATETIME      NOT NULL DEFAULT GETDATE()
);

-- ============ presence (heartbeat every 60 s; online = last_seen within 3 minutes) ============

CREATE TABLE branch_presence (
  branch_id   VARCHAR(50)  NOT NULL PRIMARY KEY,
  branch_name NVARCHAR(50) NULL,
  host_name   NVARCHAR(50) NULL,
  ip_addr     VARCHAR(50)  NULL,
  app_ver     VARCHAR(50)  NULL,
  busy        BIT          NULL,
  last_seen   DATETIME     NOT NULL DEFAULT GETDATE(),
  cmd         VARCHAR(50)  NULL,                          -- 'update' | 'update-test' | 'restart' | ''
  cmd_at      DATETIME     NULL
);

CREATE TABLE branch_presence_pc (
  branch_id VARCHAR(50)  NOT NULL,
  pc_guid   VARCHAR(64)  NOT NULL,
  host_name NVARCHAR(50) NULL,
  ip_addr   VARCHAR(50)  NULL,
  app_ver   VARCHAR(50)  NULL,
  busy      BIT          NULL,
  last_seen DATETIME     NOT NULL DEFAULT GETDATE(),
  cmd       VARCHAR(50)  NULL,
  cmd_at    DATETIME     NULL,
  PRIMARY KEY (branch_id, pc_guid)
);

-- ============ library ============

CREATE TABLE dalvavel_library (
  inx        INT IDENTITY(1,1) PRIMARY KEY,
  category   VARCHAR(20)   NULL,
  title      NVARCHAR(200) NULL,
  content    NVARCHAR(MAX) NULL,
  vendor     NVARCHAR(100) NULL,
  file_url   NVARCHAR(500) NULL,
  file_name  NVARCHAR(260) NULL,
  file_size  BIGINT        NULL,
  is_active  BIT           NULL DEFAULT 1,
  is_pinned  BIT           NULL DEFAULT 0,
  views      INT           NOT NULL DEFAULT 0,
  writer     NVARCHAR(100) NULL,
  reg_date   DATETIME2     NULL DEFAULT SYSDATETIME(),
  sort_order INT           NOT NULL DEFAULT 0
);

-- defaults when empty: oem, mapprog, firmware, format, blackbox, manual, etc (LibraryService)
CREATE TABLE dalvavel_library_category (
  cat_key    VARCHAR(20)  NOT NULL PRIMARY KEY,
  label      NVARCHAR(50) NULL,
  icon       NVARCHAR(10) NULL,                           -- an emoji
  sort_order INT          NOT NULL DEFAULT 0,
  is_active  BIT          NULL DEFAULT 1
);

-- ============ card learning ============

CREATE TABLE card_learn (
  at         DATETIME2     NOT NULL DEFAULT SYSDATETIME(),
  branch_id  VARCHAR(50)   NOT NULL,
  card_key   NVARCHAR(300) NOT NULL,
  card_raw   NVARCHAR(300) NULL,
  model_name NVARCHAR(300) NOT NULL,
  app_ver    VARCHAR(40)   NOT NULL
);
CREATE INDEX IX_card_learn_key ON card_learn (card_key, model_name);

CREATE TABLE card_map (
  card_key   NVARCHAR(300) NOT NULL PRIMARY KEY,
  model_name NVARCHAR(300) NOT NULL,
  state      CHAR(1)       NOT NULL,                      -- 'a' approve | 'r' reject | other = hold
  by_id      VARCHAR(50)   NOT NULL,
  at         DATETIME2     NOT NULL DEFAULT SYSDATETIME(),
  note       NVARCHAR(300) NULL
);

-- ============ games (DDL as in GameScoreService.CreateTableSql / GoStopService.CreateTableSql) ============

CREATE TABLE dalvavel_game_score (
  inx         INT IDENTITY(1,1) PRIMARY KEY,
  game        VARCHAR(32)   NOT NULL,
  branch_id   VARCHAR(50)   NOT NULL,
  branch_name NVARCHAR(100) NOT NULL DEFAULT '',
  score       INT           NOT NULL,
  wave        INT           NOT NULL DEFAULT 0,
  played_at   DATETIME      NOT NULL DEFAULT GETDATE()
);
CREATE INDEX IX_game_score ON dalvavel_game_score (game, score DESC);
CREATE INDEX IX_game_score_branch ON dalvavel_game_score (game, branch_id);

CREATE TABLE dalvavel_gs_wallet (
  branch_id   VARCHAR(50)   NOT NULL PRIMARY KEY,
  branch_name NVARCHAR(100) NOT NULL DEFAULT '',
  money       INT           NOT NULL DEFAULT 0,
  last_grant  DATE          NULL,
  wins        INT NOT NULL DEFAULT 0, losses INT NOT NULL DEFAULT 0, draws INT NOT NULL DEFAULT 0,
  updated_at  DATETIME      NOT NULL DEFAULT GETDATE()
);

CREATE TABLE dalvavel_gs_room (
  room_id    INT IDENTITY(1,1) PRIMARY KEY,
  host_id    VARCHAR(50)   NOT NULL, host_name  NVARCHAR(100) NOT NULL DEFAULT '',
  guest_id   VARCHAR(50)   NULL,     guest_name NVARCHAR(100) NULL,
  seed       INT           NOT NULL DEFAULT 0,
  status     TINYINT       NOT NULL DEFAULT 0,            -- 0 wait, 1 guest seated, 2 done, 3 cancelled, 4 playing
  per_point  INT           NOT NULL DEFAULT 100,
  created_at DATETIME NOT NULL DEFAULT GETDATE(), host_seen DATETIME NOT NULL DEFAULT GETDATE(), guest_seen DATETIME NULL,
  result     NVARCHAR(400) NULL
);
CREATE INDEX IX_gs_room_wait ON dalvavel_gs_room (status, host_seen);

-- (room_id, seq) is the key: a move sent twice fails with 2627, which GoStopService reads as "already sent"
CREATE TABLE dalvavel_gs_action (
  room_id INT NOT NULL, seq INT NOT NULL, by_seat TINYINT NOT NULL, json NVARCHAR(400) NOT NULL,
  at DATETIME NOT NULL DEFAULT GETDATE(),
  PRIMARY KEY (room_id, seq)
);

-- ============ telemetry rules (app_telemetry) ============

CREATE TABLE dbo.telemetry_rule (
  id        INT IDENTITY(1,1) PRIMARY KEY,
  name      NVARCHAR(100) NULL,
  pattern   NVARCHAR(400) NULL,                           -- '*' = all, 're:<regex>', else substring
  daily_cap INT           NULL,                           -- clamped 1..5000, default 30
  enabled   BIT           NOT NULL DEFAULT 1,
  until_at  DATETIME      NULL,
  branch_id VARCHAR(50)   NULL,
  pc_guid   VARCHAR(64)   NULL                            -- a prefix of the PC guid
);

-- ============ watcher status (watch_db) ============

CREATE TABLE dbo.watch_status (
  name       NVARCHAR(100) NOT NULL PRIMARY KEY,
  alive      BIT           NOT NULL,
  log_name   NVARCHAR(260) NULL,
  log_at     DATETIME      NULL,
  last_line  NVARCHAR(MAX) NULL,
  problem    NVARCHAR(MAX) NULL,
  updated_at DATETIME      NOT NULL DEFAULT GETDATE()
);

-- app options (update versions, auto-free mode)
CREATE TABLE app_option (
    name   VARCHAR(60)   NOT NULL PRIMARY KEY,  -- app_version_live, app_version_test, app_required, app_startup_only, autofree_mode
    value  NVARCHAR(200) NULL
);

-- branch accounts, login, PC/IP binding, OTP, Q&A, schedule, event log, models

-- 지사(가맹점) 계정. id = 로그인 아이디. onoff: 'on' | 'off'(정지) | 'info'(branch_info 공지 표시).
-- branch_pass 는 옛 평문 비밀번호, pass_hash 가 있으면 그쪽으로 확인한다(새로 쓰는 비밀번호는 모두 해시).
CREATE TABLE branchplus2 (
  id               VARCHAR(50)    NOT NULL PRIMARY KEY,
  branch_pass      NVARCHAR(100)  NULL,
  pass_hash        VARCHAR(200)   NULL,
  branch_name      NVARCHAR(100)  NULL,
  branch_ad        VARCHAR(20)    NULL,
  branch_grant     VARCHAR(30)    NULL,
  branch_cellphone VARCHAR(30)    NULL,
  branch_phone     VARCHAR(30)    NULL,
  branch_addr      NVARCHAR(200)  NULL,
  branch_president NVARCHAR(50)   NULL,
  branch_bizno     VARCHAR(20)    NULL,
  branch_email     VARCHAR(100)   NULL,
  branch_birth     VARCHAR(20)    NULL,
  branch_biztype   NVARCHAR(50)   NULL,
  branch_account   NVARCHAR(100)  NULL,
  pw_question      NVARCHAR(100)  NULL,
  pw_answer        NVARCHAR(100)  NULL,
  auth_code        VARCHAR(30)    NULL,
  onoff            VARCHAR(10)    NULL,
  signup_state     VARCHAR(10)    NULL,     -- 'wait' = 가입 승인 대기
  branch_info      NVARCHAR(2000) NULL,
  branch_mac       VARCHAR(100)   NULL,     -- 인증 PC MAC ('1' = 로그인 제한 지점)
  branch_mac2      VARCHAR(400)   NULL,     -- 추가 MAC, 쉼표로 구분
  branch_pcguid    VARCHAR(64)    NULL,
  branch_ip2       VARCHAR(50)    NULL,     -- 인증 공인 IP
  reset_lock       VARCHAR(10)    NULL,     -- 인증 초기화: '' 누구나 | 'lot' 등록 IP 에서만 | 'block' 관리자만
  login_fails      INT            NOT NULL DEFAULT 0,   -- 마지막 로그인(또는 잠금 풀기) 뒤 연속으로 틀린 횟수
  branch_ver       VARCHAR(40)    NULL,
  cms              NVARCHAR(20)   NULL,
  cms_info         VARCHAR(20)    NULL,
  due_months       INT            NULL,
  due_note         NVARCHAR(200)  NULL,
  regdate          DATETIME       NULL
);

-- 통합 로그. branch_id 는 로그인 전이면 '(로그인전)'.
CREATE TABLE branch_event (
  id        BIGINT IDENTITY(1,1) PRIMARY KEY,
  at        DATETIME2      NOT NULL DEFAULT SYSDATETIME(),
  branch_id VARCHAR(50)    NOT NULL,
  kind      VARCHAR(40)    NOT NULL,
  target    NVARCHAR(300)  NULL,
  detail    NVARCHAR(MAX)  NULL,
  ok        BIT            NOT NULL,
  app_ver   VARCHAR(40)    NULL,
  pc_guid   VARCHAR(64)    NULL
);

-- 로그인 실패 기록 (관리 화면 '로그인 실패' 목록)
CREATE TABLE login_fail_log (
  idx       INT IDENTITY(1,1) PRIMARY KEY,
  at        DATETIME       NOT NULL DEFAULT GETDATE(),
  login_id  VARCHAR(50)    NULL,
  reason    NVARCHAR(100)  NULL,
  public_ip VARCHAR(50)    NULL,
  local_ip  VARCHAR(50)    NULL,
  mac       VARCHAR(100)   NULL
);

-- 사용기간 만료(PC 차단) MAC 목록
CREATE TABLE branch_cut (
  idx    INT IDENTITY(1,1) PRIMARY KEY,
  [date] DATETIME       NOT NULL DEFAULT GETDATE(),
  name   NVARCHAR(100)  NULL,
  id     VARCHAR(50)    NULL,
  mac    VARCHAR(100)   NOT NULL,
  ip     VARCHAR(50)    NULL,
  etc    NVARCHAR(200)  NULL
);

-- 인증 PC/IP 초기화 기록 (하루 2회 한도의 근거)
CREATE TABLE pc_reset_log (
  idx       INT IDENTITY(1,1) PRIMARY KEY,
  at        DATETIME       NOT NULL DEFAULT GETDATE(),
  branch_id VARCHAR(50)    NOT NULL,
  by_admin  BIT            NOT NULL DEFAULT 0,
  ip        VARCHAR(50)    NULL,
  old_mac   VARCHAR(100)   NULL,
  old_ip    VARCHAR(50)    NULL
);

-- 보낸 인증번호 (본인 확인이 서버에서도 서도록)
CREATE TABLE verify_code (
  idx     INT IDENTITY(1,1) PRIMARY KEY,
  at      DATETIME       NOT NULL DEFAULT GETDATE(),
  target  VARCHAR(100)   NOT NULL,
  code    VARCHAR(10)    NOT NULL,
  purpose VARCHAR(30)    NOT NULL,
  used_at DATETIME       NULL
);

-- 인증번호 발송·확인 전수 기록
CREATE TABLE verify_log (
  idx       INT IDENTITY(1,1) PRIMARY KEY,
  at        DATETIME       NOT NULL DEFAULT GETDATE(),
  branch_id VARCHAR(50)    NULL,
  target    VARCHAR(100)   NULL,
  channel   VARCHAR(10)    NULL,
  purpose   VARCHAR(30)    NULL,
  result    VARCHAR(20)    NULL
);

-- 1:1 문의. state: '' 접수 | 관리자가 정하는 처리 상태
CREATE TABLE branch_qna (
  inx         INT IDENTITY(1,1) PRIMARY KEY,
  reg_date    DATETIME       NOT NULL DEFAULT GETDATE(),
  branch_id   VARCHAR(50)    NULL,
  branch_name NVARCHAR(100)  NULL,
  category    NVARCHAR(30)   NULL,
  cellphone   VARCHAR(30)    NULL,
  phone       VARCHAR(30)    NULL,
  email       VARCHAR(100)   NULL,
  memo        NVARCHAR(MAX)  NULL,
  auto_answer NVARCHAR(MAX)  NULL,
  answer      NVARCHAR(MAX)  NULL,
  answer_at   DATETIME       NULL,
  answer_by   VARCHAR(50)    NULL,
  read_at     DATETIME       NULL,
  state       NVARCHAR(20)   NULL
);

-- 서버 설정 (가입 자동승인 코드, 메일·문자 발송 설정 …)
CREATE TABLE app_settings (
  name  VARCHAR(50)    NOT NULL PRIMARY KEY,
  value NVARCHAR(400)  NULL
);

-- 대리점(소속) 연락처
CREATE TABLE branch_dealer (
  branch_ad   VARCHAR(20)    NOT NULL PRIMARY KEY,
  dealer_name NVARCHAR(100)  NULL,
  email       VARCHAR(100)   NULL,
  tel         VARCHAR(30)    NULL
);

-- 지점 변경(양도) 신청. state: 'wait' | 'done'
CREATE TABLE branch_change_request (
  idx           INT IDENTITY(1,1) PRIMARY KEY,
  req_at        DATETIME       NOT NULL DEFAULT GETDATE(),
  branch_id     VARCHAR(50)    NOT NULL,
  old_name      NVARCHAR(100)  NULL,  new_name      NVARCHAR(100)  NULL,
  old_president NVARCHAR(50)   NULL,  new_president NVARCHAR(50)   NULL,
  old_bizno     VARCHAR(20)    NULL,  new_bizno     VARCHAR(20)    NULL,
  old_cell      VARCHAR(30)    NULL,  new_cell      VARCHAR(30)    NULL,
  old_phone     VARCHAR(30)    NULL,  new_phone     VARCHAR(30)    NULL,
  old_email     VARCHAR(100)   NULL,  new_email     VARCHAR(100)   NULL,
  old_addr      NVARCHAR(200)  NULL,  new_addr      NVARCHAR(200)  NULL,
  old_birth     VARCHAR(20)    NULL,  new_birth     VARCHAR(20)    NULL,
  old_biztype   NVARCHAR(50)   NULL,  new_biztype   NVARCHAR(50)   NULL,
  old_account   NVARCHAR(100)  NULL,  new_account   NVARCHAR(100)  NULL,
  state         VARCHAR(10)    NOT NULL DEFAULT 'wait',
  done_at       DATETIME       NULL
);

-- PC 등록부 (로그인한 PC 마다 한 줄)
CREATE TABLE branch_pc (
  branch_id  VARCHAR(50)    NOT NULL,
  pc_guid    VARCHAR(64)    NOT NULL,
  host_name  NVARCHAR(100)  NULL,
  mac        VARCHAR(100)   NULL,
  app_ver    VARCHAR(40)    NULL,
  public_ip  VARCHAR(50)    NULL,
  first_seen DATETIME       NOT NULL DEFAULT GETDATE(),
  last_seen  DATETIME       NOT NULL DEFAULT GETDATE(),
  PRIMARY KEY (branch_id, pc_guid)
);

-- 정지·해지 예약. action: '정지' | '해지'. due 날까지 쓰고 다음 날 막힌다.
CREATE TABLE branch_schedule (
  branch_id  VARCHAR(50)    NOT NULL PRIMARY KEY,
  action     NVARCHAR(10)   NOT NULL,
  due        DATE           NOT NULL,
  note       NVARCHAR(200)  NULL,
  set_by     VARCHAR(50)    NULL,
  set_at     DATETIME       NOT NULL DEFAULT GETDATE(),
  applied_at DATETIME       NULL
);

-- 휴대폰 OTP (TOTP, RFC 6238). last_step = 마지막으로 받은 30초 칸(같은 코드 재사용 막음)
CREATE TABLE otp_account (
  id         VARCHAR(50)    NOT NULL PRIMARY KEY,
  secret     VARCHAR(100)   NULL,
  enabled    BIT            NOT NULL DEFAULT 0,
  last_step  BIGINT         NOT NULL DEFAULT -1,
  updated_at DATETIME       NULL
);
CREATE TABLE otp_backup (
  id        VARCHAR(50)    NOT NULL,
  code_hash VARCHAR(64)    NOT NULL,
  used_at   DATETIME       NULL
);
-- "이 PC 는 30일 동안 묻지 않기". place: 'app' | 'admin'
CREATE TABLE otp_device (
  place    VARCHAR(10)    NOT NULL,
  id       VARCHAR(50)    NOT NULL,
  pc_guid  VARCHAR(64)    NOT NULL,
  until_at DATETIME       NOT NULL
);
-- 관리 동작 기록 (otp_on/off, login_unlock, pw_reset, qa_notify, legacy_swept …)
CREATE TABLE admin_log (
  idx    INT IDENTITY(1,1) PRIMARY KEY,
  at     DATETIME       NOT NULL DEFAULT GETDATE(),
  place  VARCHAR(10)    NULL,
  actor  VARCHAR(50)    NULL,
  action VARCHAR(30)    NULL,
  target NVARCHAR(100)  NULL,
  detail NVARCHAR(400)  NULL
);

-- 모델 대장. OemCardRowService 의 열 그대로.
CREATE TABLE product_2012 (
  idx          INT IDENTITY(1,1) PRIMARY KEY,
  model_gubun  NVARCHAR(50)   NULL,
  model_index  NVARCHAR(50)   NULL,
  model_system NVARCHAR(50)   NULL,
  model        NVARCHAR(300)  NULL,
  capacity     NVARCHAR(50)   NULL,
  path         NVARCHAR(300)  NULL,
  site         NVARCHAR(300)  NULL,
  company      NVARCHAR(50)   NULL,
  memory       NVARCHAR(50)   NULL,
  memoryver    NVARCHAR(300)  NULL,
  apppath      NVARCHAR(500)  NULL,
  etc          NVARCHAR(MAX)  NULL,
  f_name       NVARCHAR(300)  NULL,
  m_image      NVARCHAR(300)  NULL,
  system       NVARCHAR(50)   NULL,
  reg_id       NVARCHAR(100)  NULL,
  reg_info     NVARCHAR(300)  NULL,
  reg_info2013 NVARCHAR(300)  NULL,
  f_namec      NVARCHAR(300)  NULL,
  [date]       DATETIME       NULL,
  down01       NVARCHAR(300)  NULL,
  down02       NVARCHAR(300)  NULL,
  down03       NVARCHAR(300)  NULL,
  down04       NVARCHAR(300)  NULL
);
-- 설치한 모델 이력, 대장에 없는 메모리 제보
CREATE TABLE model_history (
  idx       INT IDENTITY(1,1) PRIMARY KEY,
  at        DATETIME       NOT NULL DEFAULT GETDATE(),
  model     NVARCHAR(300)  NULL,
  memoryver NVARCHAR(300)  NULL
);
CREATE TABLE unknown_memory (
  idx         INT IDENTITY(1,1) PRIMARY KEY,
  at          DATETIME       NOT NULL DEFAULT GETDATE(),
  branch_name NVARCHAR(100)  NULL,
  detail      NVARCHAR(MAX)  NULL
);

-- 아이나비3D 기기 대장 (memoryver = 카드 UID 줄 + '.ver', reg_id = 아이나비 계정)
CREATE TABLE product_2012_3d (
  idx        INT IDENTITY(1,1) PRIMARY KEY,
  model      NVARCHAR(300)  NULL,
  memoryver  NVARCHAR(300)  NOT NULL,
  code       NVARCHAR(50)   NULL,
  reg_id     NVARCHAR(100)  NULL,
  reg_pw     NVARCHAR(100)  NULL,
  offer      NVARCHAR(100)  NULL,
  serial     NVARCHAR(100)  NULL,
  shop_name  NVARCHAR(100)  NULL,
  shop_phone VARCHAR(30)    NULL,
  reg_date   DATETIME       NOT NULL DEFAULT GETDATE()
);
-- 대장에서 지운 줄 보관함
CREATE TABLE product_2012_3d_del (
  idx        INT IDENTITY(1,1) PRIMARY KEY,
  model      NVARCHAR(300)  NULL,
  memoryver  NVARCHAR(300)  NULL,
  code       NVARCHAR(50)   NULL,
  reg_id     NVARCHAR(100)  NULL,
  serial     NVARCHAR(100)  NULL,
  shop_name  NVARCHAR(100)  NULL,
  reg_date   DATETIME       NULL,
  deleted_at DATETIME       NOT NULL DEFAULT GETDATE(),
  reason     NVARCHAR(300)  NULL
);

-- 제조사 사이트 로그인 계정 (본사 공용 계정). vendor_id = product_2012.reg_id
CREATE TABLE vendor_account (
  vendor_id   NVARCHAR(100)  NOT NULL PRIMARY KEY,
  vendor_pw   NVARCHAR(100)  NULL,
  category    VARCHAR(30)    NULL,
  branch_name NVARCHAR(100)  NULL
);

-- admin and customer data services
-- 관리자가 바꾼 지점 이력 (정보수정 · 사용정지 · 사용재개). 명의변경 신청은 branch_change_request.
CREATE TABLE branch_history (
  idx           INT IDENTITY PRIMARY KEY,
  branch_id     VARCHAR(50)    NOT NULL,
  kind          NVARCHAR(20)   NOT NULL,
  at            DATETIME       NOT NULL DEFAULT GETDATE(),
  memo          NVARCHAR(500)  NULL,
  old_name      NVARCHAR(100)  NULL,
  new_name      NVARCHAR(100)  NULL,
  old_president NVARCHAR(50)   NULL,
  new_president NVARCHAR(50)   NULL,
  old_bizno     VARCHAR(20)    NULL,
  new_bizno     VARCHAR(20)    NULL,
  old_cell      VARCHAR(30)    NULL,
  old_phone     VARCHAR(30)    NULL,
  old_email     VARCHAR(100)   NULL,
  old_addr      NVARCHAR(200)  NULL,
  old_account   NVARCHAR(100)  NULL,
  old_biztype   NVARCHAR(50)   NULL,
  old_birth     VARCHAR(20)    NULL
);

-- 해지 보관함: branchplus2 에서 옮겨 둔 행 (같은 칸 + 보관한 때·사람·까닭)
CREATE TABLE branch_retired (
  id               VARCHAR(50)    NOT NULL PRIMARY KEY,
  branch_pass      NVARCHAR(100)  NULL,
  pass_hash        VARCHAR(200)   NULL,
  branch_name      NVARCHAR(100)  NULL,
  branch_ad        VARCHAR(20)    NULL,
  branch_grant     VARCHAR(30)    NULL,
  branch_cellphone VARCHAR(30)    NULL,
  branch_phone     VARCHAR(30)    NULL,
  branch_addr      NVARCHAR(200)  NULL,
  branch_president NVARCHAR(50)   NULL,
  branch_bizno     VARCHAR(20)    NULL,
  branch_email     VARCHAR(100)   NULL,
  branch_birth     VARCHAR(20)    NULL,
  branch_biztype   NVARCHAR(50)   NULL,
  branch_account   NVARCHAR(100)  NULL,
  pw_question      NVARCHAR(100)  NULL,
  pw_answer        NVARCHAR(100)  NULL,
  auth_code        VARCHAR(30)    NULL,
  onoff            VARCHAR(10)    NULL,
  signup_state     VARCHAR(10)    NULL,
  branch_info      NVARCHAR(2000) NULL,
  branch_mac       VARCHAR(100)   NULL,
  branch_mac2      VARCHAR(400)   NULL,
  branch_pcguid    VARCHAR(64)    NULL,
  branch_ip2       VARCHAR(50)    NULL,
  reset_lock       VARCHAR(10)    NULL,
  branch_ver       VARCHAR(40)    NULL,
  cms              NVARCHAR(20)   NULL,
  cms_info         VARCHAR(20)    NULL,
  due_months       INT            NULL,
  due_note         NVARCHAR(200)  NULL,
  regdate          DATETIME       NULL,
  retired_at       DATETIME       NOT NULL,
  retired_by       VARCHAR(50)    NULL,
  retire_reason    NVARCHAR(200)  NULL
);

-- 결제 현황 메모 (관리자만 본다)
CREATE TABLE branch_payment_memo (
  branch_id  VARCHAR(50)   NOT NULL PRIMARY KEY,
  memo       NVARCHAR(500) NULL,
  updated_at DATETIME      NOT NULL,
  updated_by VARCHAR(50)   NULL
);

-- 업데이트 대상 (한 행, id = 1). only_list: 채널·지점 아이디 쉼표 목록, below_ver: 이 버전보다 낮은 곳만
CREATE TABLE update_rollout (
  id         INT           NOT NULL PRIMARY KEY,
  only_list  NVARCHAR(MAX) NULL,
  below_ver  VARCHAR(40)   NULL,
  reason     NVARCHAR(200) NULL,
  changed_by VARCHAR(50)   NULL,
  updated_at DATETIME      NULL
);

-- 상시 접속(원격지원)을 켠 지점
CREATE TABLE remote_unattended (
  branch_id   VARCHAR(50)   NOT NULL PRIMARY KEY,
  branch_name NVARCHAR(100) NULL,
  access_code VARCHAR(20)   NOT NULL,
  last_seen   DATETIME      NOT NULL
);

-- 고객관리(CRM): 고객, 지운 고객 보관, 관리 등급
CREATE TABLE crm_customer (
  idx           INT IDENTITY PRIMARY KEY,
  agency        NVARCHAR(100) NOT NULL,
  order_type    INT           NOT NULL DEFAULT 0,
  cu_mng        INT           NOT NULL DEFAULT 0,
  cu_mng_name   NVARCHAR(50)  NULL,
  cu_name       NVARCHAR(50)  NULL,
  cu_phone      VARCHAR(30)   NULL,
  cu_email      NVARCHAR(100) NULL,
  cu_zip        VARCHAR(10)   NULL,
  cu_addr1      NVARCHAR(200) NULL,
  cu_addr2      NVARCHAR(200) NULL,
  cu_birth      VARCHAR(20)   NULL,
  cu_birth_type INT           NOT NULL DEFAULT 0,
  cu_car_kind   NVARCHAR(50)  NULL,
  cu_navi_com   NVARCHAR(50)  NULL,
  cu_navi_model NVARCHAR(100) NULL,
  cu_navi_map   INT           NOT NULL DEFAULT 0,
  cu_cost       INT           NOT NULL DEFAULT 0,
  cu_price      INT           NOT NULL DEFAULT 0,
  cash_type     INT           NOT NULL DEFAULT 0,
  credit_type   INT           NOT NULL DEFAULT 0,
  cst_type      INT           NOT NULL DEFAULT 0,
  cu_memo       NVARCHAR(MAX) NULL,
  cu_date       VARCHAR(20)   NULL
);

CREATE TABLE crm_customer_deleted (
  del_idx       INT IDENTITY PRIMARY KEY,
  del_at        DATETIME      NOT NULL DEFAULT GETDATE(),
  del_by        NVARCHAR(50)  NULL,
  restored_at   DATETIME      NULL,
  restored_by   NVARCHAR(50)  NULL,
  idx           INT           NOT NULL,
  agency        NVARCHAR(100) NOT NULL,
  order_type    INT           NOT NULL DEFAULT 0,
  cu_mng        INT           NOT NULL DEFAULT 0,
  cu_mng_name   NVARCHAR(50)  NULL,
  cu_name       NVARCHAR(50)  NULL,
  cu_phone      VARCHAR(30)   NULL,
  cu_email      NVARCHAR(100) NULL,
  cu_zip        VARCHAR(10)   NULL,
  cu_addr1      NVARCHAR(200) NULL,
  cu_addr2      NVARCHAR(200) NULL,
  cu_birth      VARCHAR(20)   NULL,
  cu_birth_type INT           NOT NULL DEFAULT 0,
  cu_car_kind   NVARCHAR(50)  NULL,
  cu_navi_com   NVARCHAR(50)  NULL,
  cu_navi_model NVARCHAR(100) NULL,
  cu_navi_map   INT           NOT NULL DEFAULT 0,
  cu_cost       INT           NOT NULL DEFAULT 0,
  cu_price      INT           NOT NULL DEFAULT 0,
  cash_type     INT           NOT NULL DEFAULT 0,
  credit_type   INT           NOT NULL DEFAULT 0,
  cst_type      INT           NOT NULL DEFAULT 0,
  cu_memo       NVARCHAR(MAX) NULL,
  cu_date       VARCHAR(20)   NULL
);

-- 등급: 100 미만 권한 없음, 100~199 자기 대리점(agency)만, 200 이상 전체, 255 이상 게시판·자료실 관리
CREATE TABLE crm_admin (
  idx      INT IDENTITY PRIMARY KEY,
  admin_id VARCHAR(50)   NOT NULL,
  agency   NVARCHAR(100) NOT NULL,
  grade    INT           NOT NULL,
  reg_date DATETIME      NOT NULL DEFAULT GETDATE()
);
