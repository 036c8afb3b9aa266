-- Stand-in schema (T-SQL, one CREATE TABLE per table).

-- from issue 4 (to drop at merge)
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

-- from issue 4 (to drop at merge)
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

-- from issue 4 (to drop at merge)
CREATE TABLE login_fail_log (
  idx       INT IDENTITY(1,1) PRIMARY KEY,
  at        DATETIME       NOT NULL DEFAULT GETDATE(),
  login_id  VARCHAR(50)    NULL,
  reason    NVARCHAR(100)  NULL,
  public_ip VARCHAR(50)    NULL,
  local_ip  VARCHAR(50)    NULL,
  mac       VARCHAR(100)   NULL
);

-- from issue 4 (to drop at merge)
CREATE TABLE branch_cut (
  idx    INT IDENTITY(1,1) PRIMARY KEY,
  [date] DATETIME       NOT NULL DEFAULT GETDATE(),
  name   NVARCHAR(100)  NULL,
  id     VARCHAR(50)    NULL,
  mac    VARCHAR(100)   NOT NULL,
  ip     VARCHAR(50)    NULL,
  etc    NVARCHAR(200)  NULL
);

-- from issue 4 (to drop at merge)
CREATE TABLE pc_reset_log (
  idx       INT IDENTITY(1,1) PRIMARY KEY,
  at        DATETIME       NOT NULL DEFAULT GETDATE(),
  branch_id VARCHAR(50)    NOT NULL,
  by_admin  BIT            NOT NULL DEFAULT 0,
  ip        VARCHAR(50)    NULL,
  old_mac   VARCHAR(100)   NULL,
  old_ip    VARCHAR(50)    NULL
);

-- from issue 4 (to drop at merge)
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

-- from issue 4 (to drop at merge)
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

-- from issue 4 (to drop at merge)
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
-- from the first commit's tables (to drop at merge)
CREATE TABLE branch_presence (
  branch_id VARCHAR(50) PRIMARY KEY, branch_name NVARCHAR(50), host_name NVARCHAR(50), ip_addr VARCHAR(50),
  app_ver VARCHAR(50), busy BIT NULL, last_seen DATETIME NOT NULL, cmd VARCHAR(50) NULL, cmd_at DATETIME NULL
);

-- from the first commit's tables (to drop at merge)
CREATE TABLE branch_presence_pc (
  branch_id VARCHAR(50) NOT NULL, pc_guid VARCHAR(64) NOT NULL, host_name NVARCHAR(50), ip_addr VARCHAR(50),
  app_ver VARCHAR(50), busy BIT NULL, last_seen DATETIME NOT NULL, cmd VARCHAR(50) NULL, cmd_at DATETIME NULL,
  PRIMARY KEY (branch_id, pc_guid)
);

-- from the first commit's tables (to drop at merge): map download log
CREATE TABLE branch_monitor_2012 (
  idx INT IDENTITY PRIMARY KEY, [date] DATETIME NOT NULL,
  branch_name NVARCHAR(100) NULL, branch_id VARCHAR(50) NULL, model NVARCHAR(300) NULL, memoryver NVARCHAR(300) NULL,
  branch_ver VARCHAR(40) NULL, branch_ad VARCHAR(20) NULL, branch_ip2 VARCHAR(50) NULL, branch_mac VARCHAR(100) NULL,
  branch_host NVARCHAR(100) NULL
);

-- issue 5: admin and customer data services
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
