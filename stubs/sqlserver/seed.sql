-- Seed for tries (stubs/start.sh loads it after the SQL stand-in answers; safe to load again).
--
--   try account (agency admin of 'naviro'):  id naviro_try   password Try-naviro-2026
--
-- The head office sits outside this program, so this is the one account it would have made: an
-- agency admin (branch_grant 'naviroadmin', AgencyAdminForm.Agencies), approved and on automatic
-- transfer ('cms정상'), no PC registered yet (the first login registers it), OTP off, no lock.
-- The password is kept only as DatabaseService's PBKDF2-SHA256 hash. Every other branch comes
-- through the program's sign-up and this admin's approval.
IF NOT EXISTS (SELECT 1 FROM branchplus2 WHERE id = 'naviro_try')
  INSERT INTO branchplus2 (id, pass_hash, branch_name, branch_ad, branch_grant, branch_cellphone, branch_phone,
    branch_addr, branch_president, branch_bizno, branch_email, onoff, signup_state, branch_mac, branch_mac2,
    branch_pcguid, branch_ip2, reset_lock, login_fails, cms, due_months, regdate)
  VALUES ('naviro_try', 'pbkdf2$10000$XR8MKp57Q6i2wdLj9KW2xw==$zkFuNBx8RcJBHhWZAFFVQ4rQRJ3/EAooPch1GxDOK8w=',
    N'나비로 대리점', 'naviro', 'naviroadmin', '010-0000-1234', '02-000-1234',
    N'서울특별시 중구 세종대로 1', N'김대리', '1234567890', 'naviro-try@shop.example', 'on', '', '', '',
    '', '', '', 0, N'cms정상', 0, GETDATE());

-- Model ledger (product_2012): one model of each maker, with the columns the model search and the
-- card detection read (memoryver = the marker the card shows: *.ver, photo, *_INFO.txt, data_*.mcd).
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE memoryver = N'QXD5000.ver')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, capacity, model_system, [date])
  VALUES (N'아이나비', N'[아이나비] QXD5000', N'아이나비', N'QXD5000', N'QXD5000.ver', N'16GB', N'', GETDATE());
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE memoryver = N'GNX_HM500.ver')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, capacity, model_system, [date])
  VALUES (N'지니', N'[지니] HM500', N'지니', N'GNX_HM500', N'GNX_HM500.ver', N'16GB', N'', GETDATE());
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE memoryver = N'LXQ900.jpg')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, capacity, model_system, [date])
  VALUES (N'파인드라이브', N'[파인드라이브] LXQ900', N'파인', N'LXQ900', N'LXQ900.jpg', N'32GB', N'', GETDATE());
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE memoryver = N'AT500_INFO.txt')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, capacity, model_system, [date])
  VALUES (N'아틀란', N'[아틀란] AT500', N'아틀란', N'AT500', N'AT500_INFO.txt', N'16GB', N'', GETDATE());
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE memoryver = N'data_2024.mcd')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, capacity, model_system, [date])
  VALUES (N'현대', N'[현대] 순정 내비 2024', N'현대', N'data_2024', N'data_2024.mcd', N'32GB', N'', GETDATE());
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE model = N'[르노] QM6 순정 T-MAP')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, apppath, model_system, [date])
  VALUES (N'르노', N'[르노] QM6 순정 T-MAP', N'티맵', N'QM6', N'', N'https://www.tmapmobility.com/support/auto/renault/s-link/update', N'', GETDATE());
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE model = N'[폭스바겐] 티구안 순정 내비')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, model_system, [date])
  VALUES (N'폭스바겐', N'[폭스바겐] 티구안 순정 내비', N'0', N'16GB', N'', N'', GETDATE());
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE model = N'[쉐보레] 말리부 텔레나브')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, model_system, [date])
  VALUES (N'쉐보레', N'[쉐보레] 말리부 텔레나브', N'0', N'8GB', N'', N'', GETDATE());
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE model = N'[타타대우] 프리마 상용')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, model_system, [date])
  VALUES (N'타타대우', N'[타타대우] 프리마 상용', N'tata', N'16GB', N'', N'', GETDATE());
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE model = N'[르노삼성] SM6 순정 내비')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, model_system, [date])
  VALUES (N'르노삼성', N'[르노삼성] SM6 순정 내비', N'sshard', N'16GB', N'', N'', GETDATE());
-- An ended Gini model whose final map the head office keeps on the mirrors (stubs/web: eol/gini-eol.txt).
IF NOT EXISTS (SELECT 1 FROM product_2012 WHERE memoryver = N'GNT-EOL-TRY')
  INSERT INTO product_2012 (model_gubun, model, company, memory, memoryver, model_index, model_system, [date])
  VALUES (N'지니', N'[지니] GNT 종료모델', N'지니', N'8GB', N'GNT-EOL-TRY', N'end', N'', GETDATE());
