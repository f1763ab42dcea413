<!-- 替身：OCR 网站服务本机替身的找回密码页，不发邮件也不改密码 -->
<!DOCTYPE html>
<html lang="zh-CN">
<head><meta charset="utf-8"><title>找回密码（替身）</title></head>
<body>
<h3>找回密码</h3>
<p>这是本机替身网站，不能找回密码。替身的账户和密码在数据文件夹的 accounts.json 里。</p>
</body>
</html>
